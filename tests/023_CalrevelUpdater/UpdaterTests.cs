using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Calrevel;
using Calrevel.Messaging;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.DiagnosticExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Registry;
using Calrevel.Sys.ComputerRestarter;
using Calrevel.Sys.Console.ConsoleRunner;
using Calrevel.Sys.FileIO;
using Calrevel.Updater;
using Calrevel.Updater.AppStart;
using Calrevel.Updater.AppStart.ServerWatchdog;
using Calrevel.Updater.AppStart.ServerWatchdog.ComputerRestarter;
using Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner;
using Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater.FileHelper;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.WriteFilterManager;
using Calrevel.Updater.Powershell;
using Calrevel.Updater.Settings;
using Calrevel.Updater.SystemSetupManager;
using Calrevel.Updater.SystemStateMonitor;
using Calrevel.Updater.SystemStateMonitor.RunningStateEnteredSource;
using Calrevel.Updater.WriteFilter;
using Xunit;

namespace Tests.Updater
{
    /// <summary>
    /// The updater's classes joined as DiyCompositionRoot joins them, with its folders under a
    /// temp folder, the code's NullComputerRestarter under the restart limiter, and no system
    /// setup tasks (they install Windows drivers). PowerShell is absent here, so the write filter
    /// reports itself off, as on a unit without one.
    /// </summary>
    sealed class UpdaterGraph : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly AppStartXmlSettings Settings;
        public readonly FileIoZallaVexRegistry Registry;
        public readonly RestartingStateEnteringSourceComputerRestarter Restarting;
        public readonly RestartLimitingComputerRestarter Restarter;
        public readonly ProcessConsoleRunner ConsoleRunner = new ProcessConsoleRunner();
        public readonly StandardUpdateRunner UpdateRunner;
        public readonly TaskSystemSetupManager SetupManager;
        public int RestartingEvents;

        public UpdaterGraph()
        {
            Settings = new AppStartXmlSettings
            {
                BuildRoot = Path.Combine(Folder, "Applications", "Phoenix"),
                UpdateDirectory = Path.Combine(Folder, "NewUpdate"),
                UpdatesProcessedDirectory = Path.Combine(Folder, "UpdatesProcessed"),
                AppStartDirectory = Path.Combine(Folder, "AppStart"),
                CurBuild = "Version 1",
                AppExecutable = "UbiNodeConsole.exe"
            };
            var fileIo = new SystemFileIO();
            Directory.CreateDirectory(Path.Combine(Folder, "Registry"));
            Registry = new FileIoZallaVexRegistry(Path.Combine(Folder, "Registry"), fileIo);
            Restarting = new RestartingStateEnteringSourceComputerRestarter(new NullComputerRestarter());
            Restarting.EnteringRestartingState += () => RestartingEvents++;
            Restarter = new RestartLimitingComputerRestarter(Registry, Restarting, 5);

            var appUpdater = new DefaultAppUpdater(Settings, new StandardFileHelper(), fileIo, ConsoleRunner);
            var writeFilter = new PowershellWriteFilter(new ConsoleRunnerPowershell(ConsoleRunner));
            var writeFilterManager = new DefaultWriteFilterManager(writeFilter, Registry, new NullComputerRestarter(), Settings.AppStartDirectory, Settings.BuildRoot);
            UpdateRunner = new StandardUpdateRunner(Settings, appUpdater, Restarter, Registry, writeFilterManager);
            SetupManager = new TaskSystemSetupManager(writeFilter, Restarter);
        }

        public int RestartCount { get { return Registry.RestartCount.Exists() ? Registry.RestartCount.Read() : 0; } }

        public string BuildFile(string build, string name) { return Path.Combine(Settings.BuildRoot, build, name); }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public class UpdaterTests
    {
        private static ConnectionInfo Connection { get { return new ConnectionInfo(Calrevel.Messaging.Config.MessageHost, Calrevel.Messaging.Config.MessagePort, false); } }
        private static ModelFactory Models { get { return new ModelFactory(Calrevel.Messaging.Config.MessageUser, Calrevel.Messaging.Config.MessagePassword); } }

        /// <summary>
        /// Runs the watchdog over a server script that exits with the given codes, one per run.
        /// </summary>
        private static ExitCodes RunWatchdog(UpdaterGraph updater, params int[] codes)
        {
            var server = updater.BuildFile("Version 1", updater.Settings.AppExecutable);
            Directory.CreateDirectory(Path.GetDirectoryName(server));
            File.WriteAllText(server + ".codes", string.Join("\n", codes) + "\n");
            File.WriteAllText(server, "#!/bin/sh\nf=\"$0.codes\"\ncode=$(head -n 1 \"$f\")\nsed -i 1d \"$f\"\nexit $code\n");
            Process.Start("chmod", "+x \"" + server + "\"").WaitForExit();

            var serverRunner = new DefaultServerRunner(updater.Settings, updater.Restarter, updater.ConsoleRunner);
            var result = new DefaultServerWatchdog(serverRunner, updater.Restarter, updater.UpdateRunner, updater.SetupManager).Run();
            Assert.Equal("", File.ReadAllText(server + ".codes"));
            return result;
        }

        [Fact]
        public void WatchdogRunsTheServerAgainExitsShutsDownOrRestartsAsItsExitCodeSays()
        {
            using (var updater = new UpdaterGraph())
            {
                Assert.Equal(ExitCodes.ExitApplication, RunWatchdog(updater, (int)ExitCodes.RestartApplication, (int)ExitCodes.ExitApplication));
                Assert.Equal(0, updater.RestartingEvents);

                Assert.Equal(ExitCodes.ShutdownApplication, RunWatchdog(updater, (int)ExitCodes.ShutdownApplication));
                Assert.Equal(1, updater.RestartingEvents);
                Assert.Equal(0, updater.RestartCount);

                // a code the updater has no case for (here the server's COMPUTER_RESTART) restarts the computer
                Assert.Equal(ExitCodes.COMPUTER_RESTART, RunWatchdog(updater, (int)ExitCodes.COMPUTER_RESTART));
                Assert.Equal(2, updater.RestartingEvents);
                Assert.Equal(1, updater.RestartCount);
            }
        }

        private sealed class NoStartupItems : IStartupRunner
        {
            // The startup items come from the Windows registry's Run key.
            public void RunAllStartupItems() { }
        }

        [Fact]
        public void StateMonitorGoesRunningOnTheServersStartupMessageAndErrorWhenTheStartFails()
        {
            using (var updater = new UpdaterGraph())
            {
                var client = new DiagnosticExchangeClient(Connection, Models, new QueueingConsumerFactory(), false);
                var running = new ExchangeRunningStateEnteredSource(client);
                updater.Settings.RequiredLocalUserName = "not-" + Environment.UserName;
                var watchdog = new DefaultServerWatchdog(new DefaultServerRunner(updater.Settings, updater.Restarter, updater.ConsoleRunner), updater.Restarter, updater.UpdateRunner, updater.SetupManager);
                var appStart = new DefaultAppStart(updater.Settings, watchdog, new NoStartupItems(), client);
                var monitor = new DefaultSystemStateMonitor(appStart, running, updater.Restarting, updater.UpdateRunner);
                var states = new List<SystemState>();
                var changed = new AutoResetEvent(false);
                monitor.StateChanged += s => { lock (states) states.Add(s); changed.Set(); };

                var connected = new ManualResetEvent(false);
                client.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
                var sender = new DiagnosticExchangeSender(Connection, Models, false);
                client.Start();
                try
                {
                    Assert.True(connected.WaitOne(10000));
                    Assert.Equal(SystemState.Loading, monitor.GetCurrentState());
                    sender.Start();
                    sender.SendMessage(new QuatezaServerStartupMessage(true));
                    Assert.True(changed.WaitOne(10000));
                    Assert.Equal(SystemState.Running, monitor.GetCurrentState());
                }
                finally
                {
                    sender.Stop();
                    client.Stop();
                }

                // the required user is someone else: the start fails before the watchdog runs
                lock (states) states.Clear();
                Assert.Equal(ExitCodes.UngracefulExit, appStart.Start());
                lock (states) Assert.Equal(SystemState.Error, states.First());
            }
        }

        private static void WriteZip(string path, params string[] namesAndContents)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < namesAndContents.Length; i += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(namesAndContents[i]).Open()))
                        writer.Write(namesAndContents[i + 1]);
        }

        private static void InstallVersion1(UpdaterGraph updater)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(updater.BuildFile("Version 1", "server.exe")));
            File.WriteAllText(updater.BuildFile("Version 1", "server.exe"), "old server");
            Directory.CreateDirectory(updater.Settings.AppStartDirectory);
            File.WriteAllText(Path.Combine(updater.Settings.AppStartDirectory, "Calrevel.Updater.exe"), "old updater");
            File.WriteAllText(Path.Combine(updater.Settings.AppStartDirectory, "AppStart.xml"), "<Settings />");
            Directory.CreateDirectory(updater.Settings.UpdateDirectory);
        }

        [Fact]
        public void DropFolderUpdateReplacesTheBuildAndTheUpdaterAndADamagedZipLeavesTheInstallAlone()
        {
            using (var updater = new UpdaterGraph())
            {
                InstallVersion1(updater);
                File.WriteAllBytes(Path.Combine(updater.Settings.UpdateDirectory, "update.zip"), new byte[] { 0x50, 0x4b, 3, 4, 1, 2, 3 });
                updater.UpdateRunner.UpdateIfAvaliable();

                Assert.Equal("old server", File.ReadAllText(updater.BuildFile("Version 1", "server.exe")));
                Assert.Equal("Version 1", updater.Settings.CurBuild);
                Assert.Equal("old updater", File.ReadAllText(Path.Combine(updater.Settings.AppStartDirectory, "Calrevel.Updater.exe")));
                Assert.Empty(Directory.GetFiles(updater.Settings.UpdateDirectory));
                Assert.Equal(1, updater.RestartCount);

                WriteZip(Path.Combine(updater.Settings.UpdateDirectory, "update.zip"),
                    "ixrinix2", "",
                    "Applications/Phoenix/Version 2/server.exe", "new server",
                    "Applications/Phoenix/Version 2/ReplacementFilesRequiringReboot/AppStart/Calrevel.Updater.exe", "new updater");
                updater.UpdateRunner.UpdateIfAvaliable();

                Assert.Equal("Version 2", updater.Settings.CurBuild);
                Assert.Equal("new server", File.ReadAllText(updater.BuildFile("Version 2", "server.exe")));
                Assert.False(Directory.Exists(Path.Combine(updater.Settings.BuildRoot, "Version 1")));
                Assert.Equal("new updater", File.ReadAllText(Path.Combine(updater.Settings.AppStartDirectory, "Calrevel.Updater.exe")));
                Assert.Equal("old updater", File.ReadAllText(Path.Combine(updater.Settings.AppStartDirectory, "Old", "Calrevel.Updater.exe")));
                Assert.Equal("<Settings />", File.ReadAllText(Path.Combine(updater.Settings.AppStartDirectory, "AppStart.xml")));
                Assert.Empty(Directory.GetFiles(updater.Settings.UpdateDirectory));
                // the update resets the restart count, then restarts the computer
                Assert.Equal(1, updater.RestartCount);
            }
        }

        [Fact]
        public void MessageQueueStepHearsItsPingBackOnAllThreeExchanges()
        {
            var step = new MessageQueueEnvironmentConfigurator(Connection, Models, new QueueingConsumerFactory());
            var watch = Stopwatch.StartNew();
            step.SetupEnvironment();
            // without all three echoes the step gives up only after 10 s
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8), watch.Elapsed.ToString());
        }
    }
}
