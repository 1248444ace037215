/*
 * Builds the updater's whole object graph by hand in one constructor and keeps the two objects
 * callers ask for: the app start and the system state monitor. Shared pieces are created once and
 * passed to several consumers: the settings, the file IO, the registry, one console runner, the
 * messaging connection parts, the write filter and a layered computer restarter. Each object is
 * built from ones created above it, so the statement order follows the dependencies. The state
 * monitor is built last, from objects that act both as workers and as sources of its state change
 * events.
 */
using System.IO;
using Calrevel.Messaging;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Registry;
using Calrevel.Sys;
using Calrevel.Sys.Config.Startup;
using Calrevel.Sys.Console.ConsoleRunner;
using Calrevel.Sys.FileIO;
using Calrevel.Sys.FirewallManager;
using Calrevel.Sys.Processes.ProcessFinder;
using Calrevel.Sys.ProcessManager;
using Calrevel.Sys.ComputerRestarter;
using Calrevel.Updater.AppStart;
using Calrevel.Updater.AppStart.ServerWatchdog;
using Calrevel.Updater.AppStart.ServerWatchdog.ComputerRestarter;
using Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner;
using Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.AppUpdater.FileHelper;
using Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner.WriteFilterManager;
using Calrevel.Updater.AppStart.StartupRunner;
using Calrevel.Updater.Powershell;
using Calrevel.Updater.Settings;
using Calrevel.Updater.SystemSetupManager;
using Calrevel.Updater.SystemSetupManager.Task;
using Calrevel.Updater.SystemSetupManager.Task.FileComparer;
using Calrevel.Updater.SystemStateMonitor;
using Calrevel.Updater.SystemStateMonitor.RunningStateEnteredSource;
using Calrevel.Updater.WriteFilter;

namespace Calrevel.Updater.CompositionRoot
{
    /// <summary>
    /// Everything is built in the constructor, and the two getters only hand back the stored
    /// instances, so every call returns the same objects.
    /// </summary>
    public class DiyCompositionRoot : ICompositionRoot
    {
        private readonly IAppStart _appStart;
        private readonly ISystemStateMonitor _systemStateMonitor;

        public DiyCompositionRoot()
        {
            //Make sure the registry folder that will need to be created exists
            string registryFolder = Config.RegistryFolder;
            Directory.CreateDirectory(registryFolder);

            // This one settings instance is read by every component below. It is loaded lazily
            // from AppStart.xml beside the executable, and the file is written with defaults if it
            // is missing.
            ISettings settings = AppStartXmlSettings.Default;
            SystemFileIO systemFileIO = new SystemFileIO();
            // This registry is backed by the folder created just above. It is shared by the
            // restart limiter, the NIC and USB configurators, the write filter manager and the
            // update runner.
            FileIoZallaVexRegistry fileIoZallaVexRegistry = new FileIoZallaVexRegistry(registryFolder, systemFileIO);

            Win32ComputerRestarter win32ComputerRestarter = new Win32ComputerRestarter();
            // Restarts are layered: the Win32 restarter is wrapped by the state-entering
            // restarter, and the limiter below wraps that in turn. The middle layer is also handed
            // to the state monitor as its restarting source.
            RestartingStateEnteringSourceComputerRestarter restartingStateEnteringSourceComputerRestarter =
                new RestartingStateEnteringSourceComputerRestarter(win32ComputerRestarter);
            // Components given this limiter restart through all three layers: the limiter, the
            // state-entering restarter and the Win32 restarter.
            RestartLimitingComputerRestarter restartLimitingComputerRestarter = new RestartLimitingComputerRestarter(fileIoZallaVexRegistry, restartingStateEnteringSourceComputerRestarter, 5);

            StandardFileHelper standardFileHelper = new StandardFileHelper();
            ProcessConsoleRunner consoleRunner = new ProcessConsoleRunner();
            DefaultAppUpdater defaultAppUpdater = new DefaultAppUpdater(settings, standardFileHelper, systemFileIO, consoleRunner);

            // This connection description and the model and consumer factories below are shared by
            // the message queue configurator and the diagnostic exchange client.
            ConnectionInfo connectionInfo = new ConnectionInfo(Calrevel.Messaging.Config.MessageHost, Calrevel.Messaging.Config.MessagePort, false);
            ModelFactory modelFactory = new ModelFactory(Calrevel.Messaging.Config.MessageUser, Calrevel.Messaging.Config.MessagePassword);
            QueueingConsumerFactory queueingConsumerFactory = new QueueingConsumerFactory();

            SystemDiagnosticsProcessFinder systemDiagnosticsProcessFinder = new SystemDiagnosticsProcessFinder();

            RabbitMqEnvironmentConfigurator rabbitMqEnvironmentConfigurator = new RabbitMqEnvironmentConfigurator(consoleRunner, systemFileIO);
            MessageQueueEnvironmentConfigurator messageQueueEnvironmentConfigurator = new MessageQueueEnvironmentConfigurator(connectionInfo, modelFactory, queueingConsumerFactory);
            NodeEnvironmentConfigurator nodeEnvironmentConfigurator = new NodeEnvironmentConfigurator(settings, new CalrevelSysProcessManager(systemDiagnosticsProcessFinder, consoleRunner));

            NetshFirewallManager netshFirewallManager = new NetshFirewallManager(consoleRunner);
            // The firewall's executable path is combined from BuildRoot and CurBuild once, here,
            // so it reflects the settings as they were loaded when the graph was built.
            FirewallEnvironmentConfigurator firewallEnvironmentConfigurator = new FirewallEnvironmentConfigurator(consoleRunner, netshFirewallManager, settings, new[] { Path.Combine(settings.BuildRoot, settings.CurBuild, "IxrinixExternalApiProcess.exe") });
            NicIpAddressEnvironmentConfigurator nicConfigurator = new NicIpAddressEnvironmentConfigurator(fileIoZallaVexRegistry);
            UsbDataResetEnvironmentConfigurator usbEnvironmentConfigurator = new UsbDataResetEnvironmentConfigurator(systemFileIO, fileIoZallaVexRegistry, Config.DataRoot, "ixrinix_reset", "ixrinix_dev_reset");

            // The configurators reach the runner as one array in this order: USB, NIC, firewall,
            // RabbitMQ, message queue, node.
            DefaultServerRunner defaultServerRunner = new DefaultServerRunner(settings, restartLimitingComputerRestarter, consoleRunner,
                new IEnvironmentConfigurator[]{usbEnvironmentConfigurator, nicConfigurator, firewallEnvironmentConfigurator, rabbitMqEnvironmentConfigurator, messageQueueEnvironmentConfigurator, nodeEnvironmentConfigurator});

            ConsoleRunnerPowershell powershellRunner = new ConsoleRunnerPowershell(consoleRunner);
            // The same write filter instance goes to the write filter manager and to the setup
            // manager.
            PowershellWriteFilter writeFilter = new PowershellWriteFilter(powershellRunner);
            // This manager gets the bare Win32 restarter, so its restarts do not pass through the
            // limiter or the restarting-state layer.
            DefaultWriteFilterManager writeFilterManager = new DefaultWriteFilterManager(writeFilter, fileIoZallaVexRegistry, win32ComputerRestarter, new[] { settings.AppStartDirectory, settings.BuildRoot});

            // The same update runner is used by the watchdog and is also given to the monitor as
            // its updating source.
            StandardUpdateRunner standardUpdateRunner = new StandardUpdateRunner(settings, defaultAppUpdater, restartLimitingComputerRestarter, fileIoZallaVexRegistry, writeFilterManager);

            //Setup Manager
            BytewiseFileComparer bytewiseFileComparer = new BytewiseFileComparer(systemFileIO);

            // The setup tasks look for their package files in the executable's own folder.
            // AppStart.xml is read from that same folder.
            string packageDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            InstallNewIntelWifiDriverTask installNewIntelWifiDriverTask = new InstallNewIntelWifiDriverTask(consoleRunner, packageDirectory);
            InstallCalrevelWifiDriverTask installCalrevelWifiDriverTask = new InstallCalrevelWifiDriverTask(bytewiseFileComparer, consoleRunner, packageDirectory);
            InstallAtherosDriverTask installAtherosDriverTask = new InstallAtherosDriverTask(systemFileIO, consoleRunner, powershellRunner, packageDirectory);
            InstallGraphicsDriverTask installGraphicsDriverTask = new InstallGraphicsDriverTask(powershellRunner, consoleRunner, systemFileIO, packageDirectory);
            ConfigureRabbitMqTask configureRabbitMqTask = new ConfigureRabbitMqTask(bytewiseFileComparer, systemFileIO, packageDirectory);
            PreventPerformanceOptionsPopupTask preventPerformanceOptionsPopupTask = new PreventPerformanceOptionsPopupTask(consoleRunner);

            // The tasks are passed in this array order, with the performance popup task first and
            // the RabbitMQ configuration last.
            TaskSystemSetupManager taskSystemSetupManager = new TaskSystemSetupManager(writeFilter, restartLimitingComputerRestarter,
                new ITask[] { preventPerformanceOptionsPopupTask, installNewIntelWifiDriverTask, installCalrevelWifiDriverTask, installAtherosDriverTask, installGraphicsDriverTask, configureRabbitMqTask});

            DefaultServerWatchdog serverChecker = new DefaultServerWatchdog(defaultServerRunner, restartLimitingComputerRestarter, standardUpdateRunner, taskSystemSetupManager);

            // One diagnostic exchange client is shared: the running-state source listens on it,
            // and the app start receives it as well.
            DiagnosticExchangeClient diagnosticsFanoutClient = new DiagnosticExchangeClient(connectionInfo, modelFactory, queueingConsumerFactory, false);
            ExchangeRunningStateEnteredSource exchangeRunningStateEnteredSource = new ExchangeRunningStateEnteredSource(diagnosticsFanoutClient);

            RegistryStartup registryStartup = new RegistryStartup();
            CalrevelSysConfigStartupRunner calrevelSysConfigStartupRunner = new CalrevelSysConfigStartupRunner(registryStartup, consoleRunner);

            // appStart is a worker here and is also given to the monitor below as its error
            // source.
            DefaultAppStart appStart = new DefaultAppStart(settings, serverChecker,calrevelSysConfigStartupRunner, diagnosticsFanoutClient);
            // The monitor subscribes to its four sources in its own constructor, so it does not
            // see any state event raised before this line.
            DefaultSystemStateMonitor systemStateMonitor = new DefaultSystemStateMonitor(appStart, exchangeRunningStateEnteredSource, restartingStateEnteringSourceComputerRestarter, standardUpdateRunner);

            _appStart = appStart;
            _systemStateMonitor = systemStateMonitor;
        }

        public IAppStart GetAppStart()
        {
            return _appStart;
        }

        public ISystemStateMonitor GetSystemStateMonitor()
        {
            return _systemStateMonitor;
        }
    }
}
