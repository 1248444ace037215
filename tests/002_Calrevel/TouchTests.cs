using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Calrevel.Quateza.Touch;
using Calrevel.Quateza.Touch.DataObjects;
using Calrevel.Quateza.Touch.Utilities;
using Calrevel.Sys.ConfigManager;
using Calrevel.Sys.FileIO;
using Calrevel.Sys.FileSerializer;
using Fix.Jalvera.Quateza;
using Xunit;

namespace Tests.Touch
{
    /// <summary>
    /// The touch UI's classes that need no WPF (its view models and windows cannot load under Mono).
    /// </summary>
    public class TouchTests
    {
        [Fact]
        public void DockLocationSavedThroughTheConfigManagerLoadsBackInTheNextRun()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            // Built as App.CreateDependencies builds it.
            Func<FileSerializingConfigManager<Config>> make = () => new FileSerializingConfigManager<Config>(new XmlFileSerializer(new SystemFileIO()), file, new Config());
            try
            {
                var first = make();
                Assert.Equal(DockLocations.TopRight, first.Config.DockLocation);
                first.EditConfig(c => { c.DockLocation = DockLocations.BottomLeft; return true; });

                Assert.Equal(DockLocations.BottomLeft, make().Config.DockLocation);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SourcesSortByLayerIndex()
        {
            var sources = new ObservableCollection<QuatezaInputInfoWrapper>(new[] { 3, 1, 2 }.Select(
                layer => new QuatezaInputInfoWrapper(new QuatezaInputInfo { InputID = Guid.NewGuid(), LayerIndex = layer })));

            sources.BubbleSort();

            Assert.Equal(new[] { 1, 2, 3 }, sources.Select(s => s.InputInfo.LayerIndex));
        }
    }
}
