/*
 * Runs the updater's whole lifetime on Windows. It refuses to start if another process with the
 * same assembly name exists. Otherwise it runs the registry startup items, starts the diagnostic
 * fanout client, creates the working directories, checks the logged-on user and waits out a
 * startup delay, then hands control to the server watchdog, whose exit code becomes the result.
 * Any exception on that path is logged, raises EnteredErrorState and yields UngracefulExit, and
 * Shutdown runs on every exit. The static Log methods queue each entry on a shared active object
 * that writes to a fixed log file and, while permitted, to the event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using FENVAVEL.Lang;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Updater;
using Calrevel.Updater.Logging;
using Calrevel.Updater.SystemStateMonitor;

namespace Calrevel.Updater.AppStart
{
    /// <summary>
    /// Entry point used by the host through IAppStart; the setup tasks and write filter classes
    /// also log through its static Log methods.
    /// </summary>
    public class DefaultAppStart : IAppStart, IErrorStateEnteringSource
    {
        readonly IServerWatchdog _serverWatchdog;
        readonly IStartupRunner _startupRunner;
        readonly ISettings _settings;
        readonly IExchangeClient<IDiagnosticListeningMessage> _diagnosticFanoutClient;
        /// <summary>
        /// Single background worker shared by every caller. It is created and started by the static
        /// constructor, so Log returns without waiting for the file or event log write.
        /// </summary>
        static readonly FENVAVEL.Concurrency.ActiveObject.StandardActiveObject _logger;

        /// <summary>
        /// Assembly version string, used in the start and exit messages and in the event log source
        /// name.
        /// </summary>
        static readonly string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        static readonly string logfile = @"C:\logs\updater.log";
        /// <summary>
        /// Set once a SecurityException is caught in the queued writer; from then on only the file
        /// log is written. It is read and written only inside queued actions.
        /// </summary>
        static bool eventLogWritingDisabled;

        /// <summary>
        /// Raised from Start only when an exception reaches its top-level catch; handlers run on
        /// the thread executing Start.
        /// </summary>
        public event Action EnteredErrorState;

        public DefaultAppStart(ISettings settings, IServerWatchdog serverWatchdog, IStartupRunner startupRunner, IExchangeClient<IDiagnosticListeningMessage> diagnosticFanoutClient)
        {
            _settings = settings;
            _serverWatchdog = serverWatchdog;
            _startupRunner = startupRunner;
            _diagnosticFanoutClient = diagnosticFanoutClient;
        }

        /// <summary>
        /// Runs the blocking Start on a thread-pool thread. The task completes with Start's exit
        /// code once the watchdog returns or an error ends startup.
        /// </summary>
        public Task<ExitCodes> StartAsync()
        {
            return Task.Run(() => Start());      
        }

        /// <summary>
        /// The caller's message is formatted here, on the calling thread. It is then passed as an
        /// argument rather than as the format string, so braces inside it or in the exception text
        /// are not read as placeholders by the second formatting step.
        /// </summary>
        public static void Log(System.Exception ex, string sourceMessage, params object[] args)
        {
            var customMessage = string.Format(sourceMessage, args);

            string exceptionString;
            if (ex == null)
            {
                exceptionString = "No Exception Data Available";
            }
            else
            {
                exceptionString = string.Format(
                    format: "Exception ({0}):\r\n{1}\r\n\r\nStack Trace:\r\n{2}",
                    arg0: ex.GetType(),
                    arg1: ex.Message,
                    arg2: ex.StackTrace);
            }

            Log(EventLogEntryType.Error, "{0}\r\n{1}", customMessage, exceptionString);
        }

        /// <summary>
        /// Formatting and both writes happen inside the queued action, so a bad format string or a
        /// failed write is caught there and never reaches the caller; that entry is simply lost.
        /// Example: Log(Warning, "{0} of {1}", 3, 5) writes "3 of 5".
        /// </summary>
        public static void Log(EventLogEntryType messageType, string sourceMessage, params object[] args)
        {
            _logger.Enqueue(() =>
            {
                try
                {
                    var message = string.Format(sourceMessage, args);
                    FileLogger.Log(logfile, messageType, message);

                    if (!eventLogWritingDisabled)
                    {
                        var source = string.Format("AppStart (Version {0})", version);
                        EventLog.WriteEntry(source, message, messageType);
                    }
                }
                catch (SecurityException)
                {
                    // exception will thrown it the current user does not have permissions to write to the event log,
                    // and is not running as admin, or the event source does not exist.
                    // we will just disable writing events from now on. (this is a best effort to log events)
                    eventLogWritingDisabled = true;
                }
                catch (Exception)
                {
                    // do nothing.
                }
            });
        }

        /// <summary>
        /// Synchronous run of the whole lifetime. It returns AnotherInstanceRunning, the watchdog's
        /// code, or UngracefulExit after an exception.
        /// </summary>
        public ExitCodes Start()
        {
            try
            {
                // Checked first so a second copy does no further work. The finally block still
                // runs on this return, so the exit message is logged and Shutdown calls Stop here
                // too.
                if (AnotherInstanceRunning)
                {
                    Log(EventLogEntryType.Warning, "Another instance of Updater is already running.  Exiting...");
                    return ExitCodes.AnotherInstanceRunning;
                }

                Log(EventLogEntryType.Information, "Starting Updater: Version {0}", version);

                FileLogger.KeepLogFileSizeInCheck(logfile);

                Log(EventLogEntryType.Information, "Starting StartUp items from registry");
                // Startup items run before Startup, so they run before the directories are
                // created, the user is checked and the delay passes.
                _startupRunner.RunAllStartupItems();

                Startup(_settings);
                // Blocks until the watchdog finishes; its exit code is what Start and StartAsync
                // return.
                return _serverWatchdog.Run();
            }
            catch (Exception ex)
            {
                // Reached by failures from every step above, including the user mismatch thrown by
                // VerifyUserMatchesRequiredLocalUser.
                Log(ex, "Top level error.");
                RaiseEnteredErrorStateEvent();
                return ExitCodes.UngracefulExit;
            }
            finally
            {
                Log(EventLogEntryType.Information, "Exiting Updater: Version {0}", version);
                Shutdown();
            }
        }

        private void RaiseEnteredErrorStateEvent()
        {
            if (EnteredErrorState != null)
            {
                EnteredErrorState();
            }
        }

        private void Startup(ISettings settings)
        {
            Log(EventLogEntryType.Information, "Running RunOnce tasks");
            // The client is started before the checks that may throw; Shutdown in Start's finally
            // stops it either way.
            _diagnosticFanoutClient.Start();
                EnsureEnvironmentIsValid();
                VerifyUserMatchesRequiredLocalUser(settings);
            DoStartupDelay();
        }

        private void Shutdown()
        {
            try
            {
                _diagnosticFanoutClient.Stop();
            }
            catch (Exception ex)
            {
                Log(ex, "Error stopping Diagnostic Fanout Client");
            }
        }

        private void DoStartupDelay()
        {
            // Read from the application's settings file, not from the injected ISettings. Zero or
            // a negative value skips the wait; 30 gives Thread.Sleep(30000), which blocks Start
            // for 30 seconds.
            var sleepSeconds = Updater.Properties.Settings.Default.StartUpDelaySeconds;
            if (sleepSeconds > 0)
            {
                Log(EventLogEntryType.Information, "Give OS time to finish loading devices. Wating {0} seconds", sleepSeconds);
                Thread.Sleep(sleepSeconds * 1000);
            }
        }

        /// <summary>
        /// An empty or null RequiredLocalUserName disables the check. Otherwise the Windows account
        /// name, e.g. "PC01\Operator", is cut to the part after the last backslash ("Operator") and
        /// compared ignoring case, so "operator" passes. A mismatch is logged and thrown, and Start
        /// turns it into UngracefulExit.
        /// </summary>
        private void VerifyUserMatchesRequiredLocalUser(ISettings settings)
        {
            if (string.IsNullOrEmpty(settings.RequiredLocalUserName))
            {
                return;
            }

            var user = WindowsIdentity.GetCurrent().Name;
            user = user.Split('\\').Last();
            if (string.Compare(settings.RequiredLocalUserName, user, true) != 0)
            {
                var msg = string.Format("User '{0}' does not match the required username required ({1}) to run this program.  Exiting...", user, settings.RequiredLocalUserName);

                Log(EventLogEntryType.Information, msg);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Creates the build root, update and processed-updates directories when they are absent,
        /// and leaves existing ones as they are. A null path makes CreateDirectory throw, which
        /// ends startup through Start's catch.
        /// </summary>
        private void EnsureEnvironmentIsValid()
        {
            if (!Directory.Exists(_settings.BuildRoot))
            {
                Directory.CreateDirectory(_settings.BuildRoot);
            }
            if (!Directory.Exists(_settings.UpdateDirectory))
            {
                Directory.CreateDirectory(_settings.UpdateDirectory);
            }
            if (!Directory.Exists(_settings.UpdatesProcessedDirectory))
            {
                Directory.CreateDirectory(_settings.UpdatesProcessedDirectory);
            }
        }


        /// <summary>
        /// True when any other process has the same name as the executing assembly. The current
        /// process is told apart by Id, because GetProcessesByName also returns it.
        /// </summary>
        private bool AnotherInstanceRunning
        {
            get
            {
                var currentProcessName = Assembly.GetExecutingAssembly().GetName().Name;
                var curProc = Process.GetCurrentProcess();

                var processes = Process.GetProcessesByName(currentProcessName);
                if (processes != null)
                {
                    foreach (var process in processes)
                    {
                        if (process.Id != curProc.Id)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Runs once before the type is first used, so _logger exists before any static Log call,
        /// including calls from other classes.
        /// </summary>
        static DefaultAppStart()
        {
            _logger = new FENVAVEL.Concurrency.ActiveObject.StandardActiveObject("DefaultAppStart logger", new FENVAVEL.Concurrency.ActiveObject.PriorityStrategy.AllHighFirstThenMediumThenLowPriorityStrategy(), false);
            _logger.Start();
        }
    }
}
