/*
 * Picks and writes an output timing for a PCIe board with two outputs. The timing comes either
 * from a named FactoryOutputFormat or from the EDID data of the connected displays. It is written
 * to the board's config packet, and OutputConfigurationChanged is raised when the timing changes.
 * Setting HardwareInterface subscribes to status packets. In auto mode, a change in the number of
 * connected outputs re-runs normal resolution setup after one second. The last written config
 * backs every output property and stops identical configs from being rewritten.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FENVAVEL.Logging;
using System.Diagnostics;

using Calrevel.Common;
using Calrevel.IO.PCIe;
using Calrevel.IO.Packets.Ubi;
using Calrevel.IO.Packets;
using System.ComponentModel.Composition;
using ValreTro.Common;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Quateza.Outputs
{
    /// <summary>
    /// OutputManager drives UBI board based outputs.
    /// </summary>
    class OutputManagerUbiBoard : IOutputManager, IDisposable
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Outputs.OutputManagerUbiBoard");

        /// <summary>
        /// Holds the config last written to the board. It starts as a default instance so the
        /// properties have a value before the first write, and SetOutputFormat compares against it
        /// to skip duplicate writes.
        /// </summary>
        private OutputConfigUbi _lastOutputConfigUbi = new OutputConfigUbi();
        private UbiPCIInterface _pciInterface;
        /// <summary>
        /// True only when the latest StartNormalResolution fell back to reading the displays.
        /// Status packet changes trigger a reset only in that mode.
        /// </summary>
        private bool _isAutoOutputConfig;
        /// <summary>
        /// Set by StartMeetingResolution and cleared by StartNormalResolution. While it is set,
        /// HandlePciStatusPacketChanged ignores all status packets.
        /// </summary>
        private bool _isMeetingResolutionSet;
        private bool _disposed;

        public event EventHandler OutputConfigurationChanged;

        public OutputManagerUbiBoard()
        {
            //Default value initialize
            NormalResolutionString = "Auto";
            // Only a width of 1280 changes what StartMeetingResolution picks, so this default
            // selects 1080p60.
            MaxMeetingResolutionWidth = 1920;
            NumberOfOutputsDesired = 2;
        }

        /// <summary>
        /// Both counts come from the last written config, not from the current connection state in
        /// status packets.
        /// </summary>
        public int NumberOfOutputs { get { return _lastOutputConfigUbi.GetEnabledOutputCount(); } }
        public int NumberOfOutputsForDiagnostics { get { return _lastOutputConfigUbi.GetEnabledOutputCount(); } }

        public bool IsOutputAenabled { get { return _lastOutputConfigUbi.IsOutput1Enabled; } }

        public bool IsOutputBenabled { get { return _lastOutputConfigUbi.IsOutput2Enabled; } }

        public int OutputAResolutionWidth { get { return _lastOutputConfigUbi.HActive; } }

        public int OutputAResolutionHeight { get { return _lastOutputConfigUbi.VActive; } }

        public float OutputARefreshRate { get { return Calrevel.Common.VerticalRefreshRateExtensions.ToFloat(_lastOutputConfigUbi.RefreshRate); } }

        public ulong OutputAResolutionBitsPerPixel {get{return 0UL;} }

        public ushort OutputAPhysicalWidthMm { get { return 0; } }

        public ushort OutputAPhysicalHeightMm { get { return 0; } }

        public ushort OutputBPhysicalWidthMm { get { return 0; } }

        public ushort OutputBPhysicalHeightMm { get { return 0; } }

        public int MaxMeetingResolutionWidth { get; set; }
        public int MaxMeetingResolutionHeight { get; set; }
        public string NormalResolutionString { get; set; }
        public int NumberOfOutputsDesired { get; set; }

        /// <summary>
        /// The setter detaches the handler from the previous interface before replacing it, so the
        /// handler is never attached twice. A value that is not a UbiPCIInterface, including null,
        /// leaves no interface attached.
        /// </summary>
        public object HardwareInterface { 
            set
            {
                if (_pciInterface != null) _pciInterface.StatusPacketChanged -= HandlePciStatusPacketChanged;
                _pciInterface = value as UbiPCIInterface;
                if (_pciInterface != null) _pciInterface.StatusPacketChanged += HandlePciStatusPacketChanged;
            }
        }

        public bool Initialize()
        {
            return true;
        }

        public void StartNormalResolution()
        {
            Log.Info("NormalResolutionString: {0} OutputCountDesired: {1}", NormalResolutionString, NumberOfOutputsDesired );
            _isMeetingResolutionSet = false;
            OutputConfigUbi outputConfig = null;
            bool useAutoDetectedResolution = true;
            try
            {
                FactoryOutputFormat outFormat;
                if (Enum.TryParse(NormalResolutionString, true, out outFormat))
                {
                    // TryParse also accepts numeric strings that name no member, so this check is
                    // needed. When parsing or this check fails, useAutoDetectedResolution stays true and
                    // the displays are read instead. Case is ignored.
                    if(Enum.IsDefined(typeof(FactoryOutputFormat),outFormat))
                    {
                        // With NumberOfOutputsDesired = 2 both outputs are enabled. With 1 only
                        // output 1 is enabled, and with 0 or less neither is.
                        outputConfig = new OutputConfigUbi(new OutputConfigFactorySortedList().GetUbiSupportedFormat(outFormat))
                        {
                            IsOutput1Enabled = NumberOfOutputsDesired > 0,
                            IsOutput2Enabled = NumberOfOutputsDesired > 1,
                        };
                        useAutoDetectedResolution = false;
                        Log.Info("Forcing resolution {2}. {0}x{1}", outputConfig.HActive, outputConfig.VActive, outFormat);
                    }
                }
            } catch (Exception ex)
            {
                // Any exception from parsing or the format lookup lands here.
                // useAutoDetectedResolution is still true at that point, so the code falls through
                // to reading the displays.
                Log.Warn(ex, "Failed to force resolution.");
            }

            if (useAutoDetectedResolution)
            {
                if (_pciInterface != null)
                {
                    // This returns null when the interface is not running or the status packet
                    // read fails. SetOutputFormat then writes nothing.
                    outputConfig = ReadOutputConfigFromOutputs();
                    if (outputConfig != null)
                        Log.Info("Will use auto detected resolution. {0}x{1}", outputConfig.HActive, outputConfig.VActive);
                }
                else Log.Error("Unable to set ouput resolution. Pci is null.");
                // Auto mode is recorded even when no interface is attached or detection failed. A
                // later count change in status packets can then retry.
                _isAutoOutputConfig = true;
            }
            else _isAutoOutputConfig = false;

            SetOutputFormat(outputConfig);
        }

        /// <summary>
        /// Fully screen 16x9.
        /// </summary>
        public void StartMeetingResolution()
        {
            // The flag is set before the null check, so status changes are ignored from now on
            // even if no interface is attached.
            _isMeetingResolutionSet = true;
            if (_pciInterface == null) return;
            var outFormat = FactoryOutputFormat.WideScreenHDTV1080P60;
            // Only 1280 selects 720p60. Any other width, such as 1920, 0 or 3840, selects 1080p60.
            switch (MaxMeetingResolutionWidth)
            {
                case 1280:
                    outFormat = FactoryOutputFormat.WideScreenHDTV720P60;
                    break;
               default:
                    outFormat = FactoryOutputFormat.WideScreenHDTV1080P60;
                    break;

            }
            // Keeps whichever outputs the last written config had enabled and changes only the
            // timing.
            OutputConfigUbi outputConfig = new OutputConfigUbi(new OutputConfigFactorySortedList().GetUbiSupportedFormat(outFormat))
            {
                IsOutput1Enabled = IsOutputAenabled,
                IsOutput2Enabled = IsOutputBenabled,
            };

            SetOutputFormat(outputConfig);
        }

        public List<MonResolution> GetSupportedResolutions()
        {
            var retList = new List<MonResolution>();

            return retList;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clearing HardwareInterface detaches the status packet handler. Calls after the first one
        /// return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                HardwareInterface = null;
            }
            _disposed = true;
        }

        /// <summary>
        /// Starts from 1080p60 with only output 1 enabled. It reads output B's EDID before output
        /// A's, so when both displays give valid EDID, A's data is copied last. For example, a
        /// 1280x720 display on B and 1920x1080 on A leaves 1920x1080.
        /// </summary>
        private OutputConfigUbi ReadOutputConfigFromOutputs()
        {
            if (_pciInterface == null || !_pciInterface.IsRunning) return null;

            var statusPacket = new UbiStatusPacket();
            if (!_pciInterface.GetPacket(statusPacket)) 
            {
                Log.Warn("Failed to read status packet to check output format");
                return null;
            }
            var config = new OutputConfigUbi(new OutputConfigFactorySortedList().GetUbiSupportedFormat(FactoryOutputFormat.WideScreenHDTV1080P60))
            {
                //Ensure a default output is set
                IsOutput1Enabled = true,
                IsOutput2Enabled = false,
            };

            var sw = new Stopwatch();

            // When neither output is connected, no EDID is read and the default 1080p60 on output
            // 1 is returned.
            if (statusPacket.Output2IsConnectionDetected)
            {
                config.IsOutput2Enabled = true;
                sw.Restart();
                // EDID reads use index 1 for output B and index 0 for output A. An invalid or null
                // result keeps the timing already in config.
                EdidData edidData = _pciInterface.ReadEdidDataFromOutput(1);
                sw.Stop();
                Log.Debug("Output B Detect took " + sw.ElapsedMilliseconds + " ms.");

                if (edidData != null && edidData.IsValidEdidData)
                {
                    config.CopyFrom(edidData);
                    Log.Info("Output B is " + config.HActive + " x " + config.VActive + ", " + config.RefreshRate + " Hz");
                }
            }
            else if (statusPacket.Output1IsConnectionDetected)
            {
                config.IsOutput2Enabled = false;
                Log.Warn("Output B is disabled");
            }

            if (statusPacket.Output1IsConnectionDetected)
            {
                config.IsOutput1Enabled = true;
                sw.Restart();
                EdidData edidData = _pciInterface.ReadEdidDataFromOutput(0);
                sw.Stop();
                Log.Debug("Output A Detect took " + sw.ElapsedMilliseconds + " ms.");

                if (edidData != null && edidData.IsValidEdidData)
                {
                    config.CopyFrom(edidData);
                    Log.Info("Output A is " + config.HActive + " x " + config.VActive + ", " + config.RefreshRate + " Hz");
                }
            }
            else if (statusPacket.Output2IsConnectionDetected)
            {
                config.IsOutput1Enabled = false;
                Log.Warn("Output A is disabled");
            }
            else
            {
                Log.Warn("Using default output config, as both outputs appear to be disconnected.");
            }

            // Timings wider than 1920 or taller than 1200 are capped by refresh rate. A rate of
            // exactly 60 becomes 30, any rate above 60 becomes 50, and rates below 60 are kept.
            // For example, 3840x2160 at 60 is written as 3840x2160 at 30. The comparison relies on
            // the ordering of the VerticalRefreshRate values.
            if (config.HActive > 1920 || config.VActive > 1200)
            {
                if (config.RefreshRate >= VerticalRefreshRate.FR_60)
                {
                    if (config.RefreshRate == VerticalRefreshRate.FR_60)
                    {
                        config.RefreshRate = VerticalRefreshRate.FR_30;
                    }
                    else
                    {
                        config.RefreshRate = VerticalRefreshRate.FR_50;
                    }
                }
            }
            return config;
        }

        /// <summary>
        /// Returns without writing or raising the event when the config or interface is null, or
        /// when the config equals the last written one.
        /// </summary>
        private void SetOutputFormat(OutputConfigUbi outputConfig)
        {
            if (outputConfig == null || _pciInterface == null) return;
            if (_lastOutputConfigUbi.Equals(outputConfig)) return;
            _pciInterface.ReadModifyWritePacket<UbiConfigPacket>(cfg =>
            {
                cfg.FromOutputConfig(outputConfig);
                // Enable flags are taken from the config as given, so a config with only Output 2
                // enabled is written with Output 1 disabled and Output 2 enabled.
                cfg.IsOutput1Enabled = outputConfig.IsOutput1Enabled;
                cfg.IsOutput2Enabled = outputConfig.IsOutput2Enabled;
                // The new timing goes out with UpdateTimingFlag set. The second read-modify-write
                // after the pause clears the flag, so the two writes must stay in this order.
                cfg.UpdateTimingFlag = true;
            },true);

            System.Threading.Thread.Sleep(33);
            _pciInterface.ReadModifyWritePacket<UbiConfigPacket>(cfg => cfg.UpdateTimingFlag = false,true);

            // The config is stored only after both writes return. If either write throws, the next
            // call compares against the older config and writes again.
            _lastOutputConfigUbi = outputConfig;

            if (OutputConfigurationChanged != null)
            {
                Log.Trace("Rasing OutputConfigurationChanged event.");
                OutputConfigurationChanged.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Counts connected outputs in the packet and compares that with the enabled count of the
        /// last written config. For example, if the last config enabled only output A and a display
        /// is then plugged into B, 2 ≠ 1 triggers a reset.
        /// </summary>
        private void HandlePciStatusPacketChanged(object sender, UbiStatusPacket statusPacket)
        {
            if (statusPacket == null || _isMeetingResolutionSet) return;
            int outputCount = 0;
            if (statusPacket.Output1IsConnectionDetected) outputCount++;
            if (statusPacket.Output2IsConnectionDetected) outputCount++;

            if (_isAutoOutputConfig && outputCount != this.NumberOfOutputs)
            {
                Log.Info("pci_StatusPacketChanged. Output count changed.");
                // The returned task is not awaited, so the handler returns at once while the reset
                // runs later.
                ResetNormalResolutionAsync();  //Dont block.
            }
        }

        private async Task ResetNormalResolutionAsync()
        {
            // Waits one second before re-reading the displays and rewriting the timing.
            await Task.Delay(1000);
            StartNormalResolution();
        }
    }
}
