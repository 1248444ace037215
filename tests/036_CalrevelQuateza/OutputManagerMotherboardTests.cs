using System.Threading;
using Calrevel.Quateza;
using Calrevel.Quateza.Outputs;
using Fix.Jalvera.Quateza.Common;
using Xunit;

namespace Tests.Quateza
{
    /// <summary>
    /// The output and touch manager of a unit without a board, built as App builds it (the
    /// settings' maximum 1920x1080 and 10 s reinitialisation, the config's arrangement), over
    /// 048's stand-in native side, which finds no touch screen and the monitors a test plugs in.
    /// </summary>
    public class OutputManagerMotherboardTests : System.IDisposable
    {
        private static OutputManagerMotherboard Make(int reinitSeconds = 10)
        {
            return new OutputManagerMotherboard(1920, 1080, new Config().MonitorArrangementMode, reinitSeconds);
        }

        public void Dispose()
        {
            Module1.Monitors = new ushort[0];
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
        public void AParsedResolutionIsSetOnTheMonitorsOnceWithItsRateAndAChangedOutputCountIsAnnounced()
        {
            Module1.Monitors = new ushort[2];
            using (var manager = Make())
            {
                manager.Initialize();
                var changes = 0;
                manager.OutputConfigurationChanged += (s, e) => changes++;

                manager.NormalResolutionString = "Auto";
                manager.StartNormalResolution();
                Assert.Equal(0, changes);

                manager.NormalResolutionString = "1920x1080 50Hz 32BPP";
                manager.StartNormalResolution();
                manager.StartNormalResolution();
                Assert.Equal(1, changes);
                Assert.Equal(new[] { (ushort)FactoryOutputFormat.p1080_50, (ushort)FactoryOutputFormat.p1080_50 }, Module1.Monitors);
                Assert.Equal(50f, manager.OutputARefreshRate);
                Assert.Equal(2, manager.NumberOfOutputs);

                manager.NumberOfOutputsDesired = 1;
                manager.StartNormalResolution();
                Assert.Equal(2, changes);
                Assert.Equal(1, manager.NumberOfOutputs);
            }
        }

        [Fact]
        public void TheReinitialisationFindsAMonitorPluggedInLaterAndGivesItTheSetFormat()
        {
            Module1.Monitors = new ushort[1];
            using (var manager = Make(1))
            {
                manager.Initialize();
                manager.NormalResolutionString = "1920x1080 50Hz 32BPP";
                manager.StartNormalResolution();
                var changed = new ManualResetEventSlim();
                manager.OutputConfigurationChanged += (s, e) => changed.Set();

                Module1.Monitors = new[] { Module1.Monitors[0], (ushort)0 };
                Assert.True(changed.Wait(5000));
                Assert.Equal(2, manager.NumberOfOutputsForDiagnostics);
                Assert.Equal(new[] { (ushort)FactoryOutputFormat.p1080_50, (ushort)FactoryOutputFormat.p1080_50 }, Module1.Monitors);
            }
        }
    }
}
