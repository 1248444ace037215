using Calrevel.Quateza;
using Calrevel.Quateza.Outputs;
using Xunit;

namespace Tests.Quateza
{
    /// <summary>
    /// The output and touch manager of a unit without a board, built as App builds it (the
    /// settings' maximum 1920x1080 and 10 s reinitialisation, the config's arrangement), over
    /// 048's stand-in native side, which finds no monitor and no touch screen.
    /// </summary>
    public class OutputManagerMotherboardTests
    {
        private static OutputManagerMotherboard Make()
        {
            return new OutputManagerMotherboard(1920, 1080, new Config().MonitorArrangementMode, 10);
        }

        [Fact]
        public void AfterInitializeItReportsTheMonitorsAndTouchScreensTheManagersFind()
        {
            using (var manager = Make())
            {
                Assert.True(manager.Initialize());

                Assert.Equal(0, manager.NumberOfOutputsForDiagnostics);
                Assert.Equal(0, manager.NumberOfTouchDevices);
                Assert.False(manager.IsTouchReady);
                Assert.False(manager.AssociateToMonitorsAsync().Result);
                Assert.Equal(FirstTouchScreenAssociatedOptions.None, manager.FirstTouchScreenAssociated);
            }
        }

        [Fact]
        public void AParsedResolutionIsSetAndRaisesTheChangeOnceAnUnparsableOneChangesNothing()
        {
            using (var manager = Make())
            {
                manager.Initialize();
                var changes = 0;
                manager.OutputConfigurationChanged += (s, e) => changes++;

                manager.NormalResolutionString = "Auto";
                manager.StartNormalResolution();
                Assert.Equal(0, changes);

                manager.NormalResolutionString = "1920x1080 60Hz 32BPP";
                manager.StartNormalResolution();
                manager.StartNormalResolution();
                Assert.Equal(1, changes);
            }
        }
    }
}
