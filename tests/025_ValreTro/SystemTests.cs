using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Calrevel.Net;
using Calrevel.Registry;
using Calrevel.Runtime.Serialization;
using Calrevel.Sys.FileIO;
using Xunit;

namespace Tests.ValreTro
{
    public class SerializerSample
    {
        public int Count;
        public string Name { get; set; }
        public DateTime Stamp { get; set; }
        public List<int> Values { get; set; } = new List<int>();
        [RegularXmlArray(typeof(int), KeyType = typeof(string))]
        public Dictionary<string, int> Limits { get; set; } = new Dictionary<string, int>();
        [RegularXmlSerializable(false)]
        public string NotStored { get; set; }
    }

    public class SystemTests
    {
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void RegistryValuesSurviveANewInstanceOverTheSameFolder()
        {
            var folder = NewFolder();
            try
            {
                var registry = new FileIoZallaVexRegistry(folder, new SystemFileIO());
                Assert.False(registry.RestartCount.Exists());
                registry.RestartCount.Write(3);
                registry.ResetOnNextStartUp.Write(true);
                registry.IPv4AddressStringNetwork2.Write("10.1.2.3");
                registry.NodeMac.Write(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 });

                IZallaVexRegistry reopened = new FileIoZallaVexRegistry(folder, new SystemFileIO());
                Assert.True(reopened.RestartCount.Exists());
                Assert.Equal(3, reopened.RestartCount.Read());
                Assert.True(reopened.ResetOnNextStartUp.Read());
                Assert.Equal("10.1.2.3", reopened.IPv4AddressStringNetwork2.Read());
                Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }, reopened.NodeMac.Read());
                Assert.False(reopened.IsDhcp.Exists());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static SerializerSample Sample(string name, int count)
        {
            var sample = new SerializerSample { Count = count, Name = name, Stamp = new DateTime(2020, 5, 6, 7, 8, 9), NotStored = "temporary" };
            sample.Values.AddRange(new[] { count, 7, -2 });
            sample.Limits.Add("low", 10);
            sample.Limits.Add("high", count * 100);
            return sample;
        }

        [Fact]
        public void SerializerRoundTripsMembersListsAndDictionariesButNotExcludedMembers()
        {
            var folder = NewFolder();
            try
            {
                var file = Path.Combine(folder, "sample.xml");
                Assert.True(RegularXmlSerializer.Serialize(file, typeof(SerializerSample), Sample("first", 5), true));

                var loaded = new SerializerSample();
                Assert.True(RegularXmlSerializer.Deserialize(file, typeof(SerializerSample), loaded, true));
                Assert.Equal(5, loaded.Count);
                Assert.Equal("first", loaded.Name);
                Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), loaded.Stamp);
                Assert.Equal(new List<int> { 5, 7, -2 }, loaded.Values);
                Assert.Equal(2, loaded.Limits.Count);
                Assert.Equal(10, loaded.Limits["low"]);
                Assert.Equal(500, loaded.Limits["high"]);
                Assert.Null(loaded.NotStored);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DamagedSettingsFileLoadsTheValuesOfTheBackup()
        {
            var folder = NewFolder();
            try
            {
                var file = Path.Combine(folder, "sample.xml");
                Assert.True(RegularXmlSerializer.Serialize(file, typeof(SerializerSample), Sample("first", 5), true));
                // the second save keeps the first file as "sample-Backup.xml"
                Assert.True(RegularXmlSerializer.Serialize(file, typeof(SerializerSample), Sample("second", 6), true));
                Assert.True(File.Exists(Path.Combine(folder, "sample-Backup.xml")));

                File.WriteAllText(file, "<SerializerSample><Na");

                var loaded = new SerializerSample();
                Assert.True(RegularXmlSerializer.Deserialize(file, typeof(SerializerSample), loaded, false));
                Assert.Equal("first", loaded.Name);
                Assert.Equal(500, loaded.Limits["high"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SourceProbeFindsAListenerAndNotAClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort;
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                closedPort = ((IPEndPoint)s.LocalEndPoint).Port;
            }
            try
            {
                Assert.True(Utilities.IsSourceAvailable("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
                Assert.False(Utilities.IsSourceAvailable("127.0.0.1", closedPort));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
