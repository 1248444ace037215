/*
 * Runs the server application's startup sequence when Start is called. Start disables Windows
 * automatic updates, starts the OLED display, clears or creates a temp directory, and resets
 * performance counters when a marker file exists. It then raises process priority, initializes
 * outputs and the server, and optionally restarts the touch and API companion processes. Network
 * services start right away when the machine has a usable IPv4 address; otherwise a background
 * task polls each second until one appears and assigns static addresses after 30 failed checks.
 * The outcome is sent as a QuatezaServerStartupMessage on the diagnostic exchange, and success
 * also resets the registry restart count.
 */
namespace Calrevel.Quateza
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    using FENVAVEL.Logging;

    using Calrevel.Quateza.Outputs;
    using Calrevel.IO.Packets.Ubi;
    using Calrevel.Messaging.DiagnosticExchange.Message;

    using WUApiLib;

    public class StartUp
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.StartUp");
        private readonly QuatezaServer _server;
        private readonly IOutputManager _outputManager;
        private readonly Calrevel.Sys.Console.IConsoleRunner _consoleRunner;
        private readonly Calrevel.OLEDDisplay.IOledDisplay _oledDisplay;
        private readonly IAppExiter _appExiter;
        /// <summary>
        /// Set while the background network poll runs. The poll clears it once it starts network
        /// services, which ends its loop and lets a later call start a new poll.
        /// </summary>
        private Boolean _monitoringNetworkAvailability;

        private readonly Calrevel.Messaging.Fanout.IExchangeSender<Calrevel.Messaging.DiagnosticExchange.IDiagnosticSendingMessage> _diagnosticExchangeSender;
        private readonly Calrevel.Registry.IZallaVexRegistry _registry;

        public StartUp(QuatezaServer server, IOutputManager outputManager, Sys.Console.IConsoleRunner consoleRunner, Calrevel.OLEDDisplay.IOledDisplay oledDisplay, Calrevel.Registry.IZallaVexRegistry registry, IAppExiter appExiter, Calrevel.Messaging.Fanout.IExchangeSender<Calrevel.Messaging.DiagnosticExchange.IDiagnosticSendingMessage> diagnosticExchangeSender)
        {
            _server = server;
            _outputManager = outputManager;
            _consoleRunner = consoleRunner;
            _oledDisplay = oledDisplay;
            _appExiter = appExiter;
            _registry = registry;
            _diagnosticExchangeSender = diagnosticExchangeSender;
        }

        /// <summary>
        /// Returns false when an exception escapes any step, for example SetupServer throwing after
        /// the server fails to start. If the output manager fails to initialize, the result is
        /// false, but the remaining steps still run and the success message is still sent.
        /// </summary>
        public bool Start()
        {
            var success = true;
            try
            {
                DisableWindowsUpdates();
                StartOledDisplay();

                ClearDirectory(@"C:\\Temp");
                ResetPerformanceCounters();

                Log.Info("Elevating process priority");
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;

                success &= ArrangeOutputs();

                SetupServer();

                // Any running instance is killed before a new one is launched.
                if (Properties.Settings.Default.StartTouchApp)
                {
                    Log.Info("Restarting Touch Interface");

                    KillTouch();

                    StartTouch();
                }
                else
                {
                    Log.Info("Not Starting Touch Interface");
                }

                if (Properties.Settings.Default.StartAPI)
                {
                    Log.Info("Restarting API");

                    KillApi();

                    StartApi();
                }
                else
                {
                    Log.Info("Not Starting API ");
                }

                StartupSuccessful();
                return success;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in startup");
                StartupFailed();
                return false;
            }
        }

        private void StartupFailed()
        {
            SendQuatezaServerStartupMessage(false);
        }

        /// <summary>
        /// Reached only at the end of Start's try block, so the restart count is reset only after
        /// every step has run without throwing.
        /// </summary>
        private void StartupSuccessful()
        {
            SendQuatezaServerStartupMessage(true);
            // Clear the error count.
            _registry.RestartCount.Write(0);
        }

        private void SendQuatezaServerStartupMessage(bool success)
        {
            Log.Debug("Sending QuatezaServerStartupMessage({0})", success);
            _diagnosticExchangeSender.SendMessage(new QuatezaServerStartupMessage(success));
        }

        private static void DisableWindowsUpdates()
        {
            Log.Info("Disabling Windows Updates.");

            // The Windows Update Agent AutomaticUpdates COM object is created from its CLSID. The
            // settings are written only when the notification level is not already disabled.
            var settings = (AutomaticUpdates)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803")));
            if (settings.Settings.NotificationLevel != AutomaticUpdatesNotificationLevel.aunlDisabled)
            {
                settings.Settings.NotificationLevel = AutomaticUpdatesNotificationLevel.aunlDisabled;
                settings.Settings.Save();
            }
        }

        /// <summary>
        /// Only top-level files are deleted, and subdirectories are left in place. A file that
        /// cannot be deleted throws, which Start catches as a startup failure.
        /// </summary>
        private static void ClearDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Log.Info("Clearing directory " + path);
                Array.ForEach(Directory.GetFiles(path), File.Delete);
            }
            else
            {
                Log.Info("Creating directory " + path);
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// The marker file is deleted before lodctr /R rebuilds the performance counter settings,
        /// so the rebuild happens once each time the marker is created.
        /// </summary>
        private void ResetPerformanceCounters()
        {
            if (File.Exists("ResetPerformanceCounterDoNotManuallyDelete.txt"))
            {
                Log.Info("Resetting performance counters.");
                File.Delete("ResetPerformanceCounterDoNotManuallyDelete.txt");
                _consoleRunner.Run("lodctr.exe", "/R");
            }
            else
            {
                Log.Info("Skipping reset of performance counters.");
            }
        }

        /// <summary>
        /// With no output manager injected there is nothing to arrange, so this step counts as
        /// successful.
        /// </summary>
        private bool ArrangeOutputs()
        {
            if (_outputManager != null)
                return _outputManager.Initialize();

            return true;
        }

        private void SetupServer()
        {
            Log.Info("Setting up Server...");

            UbiFanSpeed fanSpeed;
            // A FanSpeed setting that does not parse as a UbiFanSpeed name or number, such as an
            // empty string, falls back to FULL.
            if (Enum.TryParse(Properties.Settings.Default.FanSpeed, out fanSpeed))
                _server.FanSpeed = fanSpeed;
            else
                _server.FanSpeed = UbiFanSpeed.FULL;

            _server.RedLEDLight = Properties.Settings.Default.RedLight;
            _server.GreenLEDLight = Properties.Settings.Default.GreenLight;
            _server.BlueLEDLight = Properties.Settings.Default.BlueLight;

            // Throwing here aborts Start, so no network services, touch app or API are started,
            // and the failure message is sent.
            if (!_server.Startup())
            {
                Log.Fatal("Server failed to initialize.");

                throw new Exception();
            }

            Log.Info("Checking network...");

            // This result is only logged. The IP address check below decides whether network
            // services start.
            var networkAvailable = NetworkInterface.GetIsNetworkAvailable();
            if (networkAvailable)
                Log.Info("Network is available.");
            else
                Log.Info("There is no network available, we'll monitor network availability.");

            var localIp = GetLocalIpAddress();
            // A loopback address or one with the link-local prefix means the machine has no usable
            // network configuration yet.
            if (localIp == "127.0.0.1" || localIp.StartsWith("169.254.", StringComparison.Ordinal))
            {
                Log.Info("Local IP address {0} is not good, we'll monitor network availability.", localIp);
                networkAvailable = false;
            }
            else
            {
                Log.Info("Got valid IP Address {0}.", localIp);
                networkAvailable = true;
            }

            if (networkAvailable)
            {
                if (_server.StartNetworkServices())
                    Log.Info("Server initialized successfully");
                else
                    Log.Error("Server failed to initialize network services.");
            }
            else
            {
                Log.Info("Server initialized successfully without network services.");
                // The poll starts network services later, once a valid address appears.
                MonitorNetworkAvailabilityAsync();
            }
        }

        private void MonitorNetworkAvailabilityAsync()
        {
            // Prevents a second polling task while one is already running.
            if (_monitoringNetworkAvailability)
                return;

            var iCount = 0;
            _monitoringNetworkAvailability = true;
            // Runs on a thread-pool thread and checks once per second.
            Task.Run(() =>
            {
                while (_monitoringNetworkAvailability)
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        var localIp = GetLocalIpAddress();
                        if (localIp != "127.0.0.1" && !localIp.StartsWith("169.254.", StringComparison.Ordinal))
                        {
                            Log.Info("Got new IP Address {0}. starting network services...", localIp);
                            Calrevel.Net.Utilities.ClearCaches();
                            // The flag is cleared before services start, so the loop ends after
                            // this pass whatever the outcome. A failed start restarts the
                            // application instead of polling again.
                            _monitoringNetworkAvailability = false;
                            if (!_server.StartNetworkServices())
                            {
                                Log.Fatal("Server failed to start network services, exiting application.");
                                _appExiter.RestartThisApplication();
                            }
                        }
                        else
                        {
                            Log.Trace("Network is available, but got invalid IP Address {0}. Iteration:{1}", localIp, iCount);
                            iCount++;
                            // iCount grows only while the network is up but the address is
                            // invalid. Because of the equality test, SetStaticIp fires once, on
                            // the 30th such check.
                            if (iCount == 30)
                                SetStaticIp();
                        }
                    }
                    else
                        Log.Trace("Checked network availability. Network is still not available.");

                    Thread.Sleep(1000);
                }
            });
        }

        /// <summary>
        /// Resolves this machine's host name and returns the last IPv4 address in the list, or the
        /// loopback address when there is none; IPv6 entries are ignored. Example: an IPv6 entry
        /// followed by two IPv4 entries returns the second IPv4 one. A DNS failure throws, and in
        /// SetupServer that makes Start fail.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            IPHostEntry iPHostEntry;

            // Explicitly default to loopback address:
            var localIP = IPAddress.Loopback.ToString();

            iPHostEntry = Dns.GetHostEntry(Dns.GetHostName());

            foreach (var adr in iPHostEntry.AddressList)
            {
                if (adr.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = adr.ToString();
                }
            }

            Log.Debug("Returning " + localIP);
            return localIP;
        }

        private void SetStaticIp()
        {
            // Uses netsh to give the adapters named "Ethernet" and "Ethernet 2" consecutive static
            // addresses on the same subnet and gateway. The output of each command is logged.
            var cmd = $"interface ipv4 set address name=\"Ethernet\" source=static addr=192.168.1.100 mask=255.255.255.0 gateway=192.168.1.1";
            Log.Info($"Calling: netsh {cmd}");
            var output = _consoleRunner.Run("netsh", cmd);
            Log.Info("Set static IP with netsh got output: {0}", output);

            cmd = $"interface ipv4 set address name=\"Ethernet 2\" source=static addr=192.168.1.101 mask=255.255.255.0 gateway=192.168.1.1";
            Log.Info($"Calling: netsh {cmd}");
            output = _consoleRunner.Run("netsh", cmd);
            Log.Info("Set static IP with netsh got output: {0}", output);
        }

        private void KillTouch()
        {
            try
            {
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    // Matching is by substring, so any process whose name contains QuatezaTouch,
                    // including QuatezaTouchControls launched below, is killed. A Kill that throws
                    // ends the loop and is logged as a warning.
                    if (process.ProcessName.Contains("QuatezaTouch"))
                    {
                        Log.Trace("Killing process " + process.ProcessName);
                        process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to kill touch application");
            }
        }

        private void StartTouch()
        {
            // The launcher gets a condition that reads _server.IsRunning and MaxRestarts 0,
            // whereas the API launcher gets 10.
            var processLauncher = new ProcessLauncher("QuatezaTouchControls.exe", () => _server.IsRunning)
                                      {
                                          MaxRestarts = 0
                                      };
            processLauncher.Run();
        }

        private void StartApi()
        {
            var processLauncher = new ProcessLauncher("IxrinixExternalApiProcess.exe", () => _server.IsRunning)
                                      {
                                          MaxRestarts = 10
                                      };
            processLauncher.Run();
        }

        private void KillApi()
        {
            try
            {
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    // The substring match also covers IxrinixExternalApiProcess, which StartApi
                    // launches.
                    if (process.ProcessName.Contains("IxrinixExternalApi"))
                    {
                        Log.Trace("Killing process " + process.ProcessName);
                        process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to kill ixrinix external api application");
            }
        }

        private void StartOledDisplay()
        {
            try
            {
                // The display is configured and turned on only after Initialize succeeds. Every
                // failure here is logged and never stops startup.
                if (_oledDisplay.Initialize())
                {
                    _oledDisplay.Clear();
                    _oledDisplay.TextDisplayMode = global::Calrevel.OLEDDisplay.DisplayMode.ScrollRight;
                    _oledDisplay.Contrast = Properties.Settings.Default.OledContrast;
                    _oledDisplay.Text = Properties.Settings.Default.OledStartMsg;
                    _oledDisplay.Display();
                    _oledDisplay.TurnOn();
                }
                else
                {
                    Log.Warn("Failed to initialize OLED Display.");
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to initialize OLED Display.");
            }
        }
    }
}
