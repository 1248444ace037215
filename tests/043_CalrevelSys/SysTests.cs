using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Calrevel.Sys.ConfigManager;
using Calrevel.Sys.Console.ConsoleRunner;
using Calrevel.Sys.Crypto.Encryption;
using Calrevel.Sys.FileIO;
using Calrevel.Sys.FileSerializer;
using Calrevel.Sys.ProcessManager;
using Calrevel.Sys.Processes.ProcessFinder;
using Xunit;

namespace Tests.Sys
{
    public class SysTests
    {
        public class TestConfig : ICloneable
        {
            public string Name { get; set; }
            public object Clone() { return MemberwiseClone(); }
        }

        [Fact]
        public void ConfigSavedWithBackupLoadsBackAndFallsBackToBackupWhenFileIsDamaged()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var file = Path.Combine(folder, "config.xml");
                var fileIo = new SystemFileIO();
                Func<FileSerializingConfigManager<TestConfig>> make = () => new FileSerializingConfigManager<TestConfig>(
                    new BackupCreatingFileSerializer(new XmlFileSerializer(fileIo), fileIo), file, new TestConfig { Name = "default" });

                make().EditConfig(c => { c.Name = "saved"; return true; });
                Assert.Equal("saved", make().Config.Name);

                File.WriteAllText(file, "<TestConfig><Na");
                Assert.Equal("saved", make().Config.Name);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RijndaelEncryptionRoundTripsAndNeedsTheSameKey()
        {
            var encryption = new RijndaelManagedEncryption();

            var secret = encryption.Encrypt("pässword", null, null);
            Assert.NotEqual("pässword", secret);
            Assert.Equal("pässword", encryption.Decrypt(secret, null, null));
            Assert.Equal(new byte[] { 1, 2, 3 }, encryption.Decrypt(encryption.Encrypt(new byte[] { 1, 2, 3 }, new byte[] { 9 }, null), new byte[] { 9 }, null));
            Assert.NotEqual("pässword", encryption.Decrypt(secret, "other", "salt"));
        }

        [Fact]
        public void ConsoleRunnerReturnsOutputAndExitCode()
        {
            var runner = new ProcessConsoleRunner();

            var output = runner.Run("/bin/sh", "-c \"echo out; echo err 1>&2\"");
            Assert.Contains("out", output);
            Assert.Contains("err", output);

            var exitCodes = new BlockingCollection<int>();
            var process = runner.RunAsync("/bin/sh", "-c \"exit 3\"", null, null, null, exitCodes.Add);
            Assert.True(exitCodes.TryTake(out var exitCode, 5000));
            Assert.Equal(3, exitCode);
            Assert.Equal(3, process.ExitCode);
        }

        /// <summary>
        /// The updater's start-up entries are whole command lines, the program quoted or not.
        /// </summary>
        [Fact]
        public void AStartUpEntryWithArgumentsStartsItsProgramWithThem()
        {
            var runner = new ProcessConsoleRunner();
            var exitCodes = new BlockingCollection<int>();

            runner.RunAsync("/bin/sh -c \"exit 4\"", exitedCallback: exitCodes.Add);
            Assert.True(exitCodes.TryTake(out var exitCode, 5000));
            Assert.Equal(4, exitCode);

            runner.RunAsync("\"/bin/sh\" -c \"exit 5\"", exitedCallback: exitCodes.Add);
            Assert.True(exitCodes.TryTake(out exitCode, 5000));
            Assert.Equal(5, exitCode);
        }

        [Fact]
        public void ProcessManagerRestartsAProcessThatExits()
        {
            var runner = new ProcessConsoleRunner();
            var manager = new CalrevelSysProcessManager(new SystemDiagnosticsProcessFinder(), runner);
            var exits = new BlockingCollection<bool>();
            var starts = 0;

            manager.Start("/bin/sh", "-c \"echo started\"", l => Interlocked.Increment(ref starts), processExited: (code, unexpected) => exits.Add(unexpected));
            try
            {
                Assert.True(exits.TryTake(out var first, 5000) && first);
                Assert.True(exits.TryTake(out var second, 5000) && second);
                Assert.True(starts >= 2);
            }
            finally
            {
                // Without cleanup: a cleanup would kill every "sh" on the machine.
                manager.Stop(false);
            }
        }
    }
}
