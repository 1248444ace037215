/*
 * Captures one channel of the PCIe video board and publishes its frames as an RGB input. Startup
 * sets the channel's pixel format, subscribes to board status and frame events, starts a dedicated
 * worker thread and allocates a DMA buffer sized for the largest supported resolution. Each odd
 * frame notification wakes the worker, which reads the frame into DMA memory, tracks resolution
 * stability and raises VideoFrameAvailable. Connection is announced through InputAdded only after
 * 30 consecutive frames at an unchanged, in-range resolution. It is withdrawn through InputRemoved
 * on cable loss, resolution change or Shutdown.
 */
using System;
using System.Threading.Tasks;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using Calrevel.IO.Packets.Ubi;
using Calrevel.IO.PCIe;
using Calrevel.Threading.Tasks;
using ValreTro.Audio.UbiIppAudioLibrary;
using ValreTro.Roles.Encoder;
using Size = System.Drawing.Size;

namespace Calrevel.Quateza.Inputs.Video
{
    public delegate void UVIOAddedHandler(object sender, IInput inputAdded);

    public delegate void UVIORemovedHandler(object sender, IInput inputRemoved);

    public class UvioInput : InputBase, IRgbInput
    {
        #region Constants, Members, and Other Sh00t!

        /// <summary>
        /// Consecutive frames at the same resolution needed before the input is declared connected.
        /// </summary>
        private const int MinStableFramesRequired = 30;
        /// <summary>
        /// Largest frame that can count as stable, and the size the DMA buffer is allocated for.
        /// </summary>
        private const int MaxHActive = 2560;
        private const int MaxVActive = 1600;
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Inputs.Video.UvioInput");
        private const UbiPixelFormat InputImageFormat = UbiPixelFormat.RGB3;
        private DMAMemory _dmaMemory;
        private AutoResetWorker _frameReceivedWorker;
        private int _stableFramesReceived;
        private readonly UbiPCIInterface _pci;
        private readonly int _inputIndex;
        /// <summary>
        /// Paired flags that make InputAdded and InputRemoved fire at most once each per
        /// connection, in alternation.
        /// </summary>
        private bool _inputAdded;
        private bool _inputRemoved;

        #endregion

        #region Properties

        public override bool IsUserInput { get { return true; } }
        protected override bool isStaleDetectionEnabled { get { return false; } }

        #endregion
        public event UVIOAddedHandler InputAdded;

        public event UVIORemovedHandler InputRemoved;

        public override void EnableAudio(bool isAudioEnabled)
        {
            SetAudio(isAudioEnabled);
        }

        private void SetAudio(bool audioEnabled)
        {
            var audioStatusMessage = audioEnabled ? "unmuting" : "muting";

            // Channel 0 maps to the line-in and channel 1 to the microphone; any other index
            // leaves audio untouched.
            if (_inputIndex == 0)
            {
                Log.Info("UvioInput {0} Line In.", audioStatusMessage);

                ValreTro.Roles.Encoder.AudioMuter.MuteLineIn(!audioEnabled);

                // IsAudioEnabled is read back from the mute state instead of being assumed from
                // the request.
                IsAudioEnabled = ValreTro.Audio.UbiIppAudioLibrary.AudioMuter.IsLineInMuted() == MuteState.UnMuted;

                Log.Trace("UvioInput Line In IsAudioEnabled is {0}", IsAudioEnabled);
            }
            else if (_inputIndex == 1)
            {
                Log.Info("UvioInput {0} Mic.", audioStatusMessage);
                ValreTro.Roles.Encoder.AudioMuter.MuteMic(!audioEnabled);

                IsAudioEnabled = ValreTro.Audio.UbiIppAudioLibrary.AudioMuter.IsMicMuted() == MuteState.UnMuted;

                Log.Trace("UvioInput Mic IsAudioEnabled is {0}", IsAudioEnabled);
            }
        }

        public event VideoFrameReceivedHandler VideoFrameAvailable;

        private void OnVideoFrameAvailable(IInput input, bool resetLayout, UncompressedVideoFrame frame)
        {
            if (VideoFrameAvailable != null)
                VideoFrameAvailable(input, resetLayout, frame);
        }


        public UvioInput(UbiPCIInterface pci, int inputIndex)
        {
            _pci = pci;
            _inputIndex = inputIndex;

            // Index 0 is named Input A and every other index Input B.
            Name = string.Format("Input {0}", _inputIndex == 0 ? "A" : "B");
            IsAudioSupported = true;
            // Each new input starts muted.
            SetAudio(false);
        }

        public override bool Startup()
        {
            Shutdown();

            // With _inputRemoved set, no InputRemoved is raised until an InputAdded has been
            // raised first.
            _inputAdded = false; // reset input added flag.
            _inputRemoved = true; // reset input removed flag.

            if (_pci == null || _inputIndex == -1)
                return false;

            IsRunning = true;
            _frameReceivedWorker = new AutoResetWorker();
            _frameReceivedWorker.UseThreadPoolThread = false;
            _frameReceivedWorker.WorkerThreadPriority = System.Threading.ThreadPriority.AboveNormal;
            _frameReceivedWorker.Startup(o => frameReceivedWorker_DoWork(), null, () => IsRunning, 0);

            // Event handlers are attached only after the worker exists, since frame events signal
            // it.
            _pci.StatusPacketChanged += pci_StatusPacketChanged;
            if (_inputIndex == 0)
            {
                _pci.ReadModifyWritePacket<UbiConfigPacket>(pkt => pkt.Input1PixelFormat = InputImageFormat);
                _pci.FrameInput1ReceivedEvent += pci_FrameInputReceivedEvent;
            }
            else if (_inputIndex == 1)
            {
                _pci.ReadModifyWritePacket<UbiConfigPacket>(pkt => pkt.Input2PixelFormat = InputImageFormat);
                _pci.FrameInput2ReceivedEvent += pci_FrameInputReceivedEvent;
            }
            else
            {
                // Reached only for indices other than 0, 1 and -1; Shutdown undoes the worker and
                // the status subscription already set up.
                Log.Error("Invalid input ID specified: " + _inputIndex);
                Shutdown();
                return false;
            }

            // The buffer covers a 2560 x 1600 frame in the input format, so any accepted
            // resolution fits.
            int neededDmaBufferSize = InputImageFormat.GetByteCount(
                MaxHActive * MaxVActive
                );

            // round size up a little
            neededDmaBufferSize /= 1000;
            neededDmaBufferSize++;
            neededDmaBufferSize *= 1000;

            // The three steps above round up to the next multiple of 1000: 12,288,001 becomes
            // 12,289,000, and an exact 12,288,000 also becomes 12,289,000.
            _dmaMemory = _pci.AllocateDMAMemory((uint)neededDmaBufferSize);

            // A failed allocation undoes the partial startup and reports failure.
            if (_dmaMemory == null)
            {
                Log.Error("Failed to allocate DMA memory for Quateza input capture");
                Shutdown();
                return false;
            }

            return true;
        }

        public override void Shutdown()
        {
            Log.Debug("Shutting down.");

            // Mutes the channel's audio first, whether or not the input was running.
            EnableAudio(false);

            IsRunning = false;

            if (_frameReceivedWorker != null)
            {
                _frameReceivedWorker.Shutdown();
                _frameReceivedWorker = null;
            }

            // Raises InputRemoved only if an add was reported since the last removal.
            OnInputRemoved();
            IsInputConnected = false;

            if (_pci != null)
            {
                _pci.StatusPacketChanged -= pci_StatusPacketChanged;

                if (_dmaMemory != null)
                {
                    _pci.ReleaseDMAMemory(_dmaMemory, true);
                    _dmaMemory = null;
                }

                if (_inputIndex == 0)
                {
                    _pci.FrameInput1ReceivedEvent -= pci_FrameInputReceivedEvent;
                }
                else if (_inputIndex == 1)
                {
                    _pci.FrameInput2ReceivedEvent -= pci_FrameInputReceivedEvent;

                }
            }
        }

        #region Events

        private void pci_StatusPacketChanged(object sender, UbiStatusPacket statusPacket)
        {
            if (statusPacket == null)
                return;

            // Any index other than 0 reads the second input's flag.
            bool connected = _inputIndex == 0
                ? statusPacket.Input1IsConnectionDetected
                : statusPacket.Input2IsConnectionDetected;

            // Only transitions matter. A lost cable clears the resolution to 0 x 0, mutes audio
            // and reports removal if an add is outstanding. A newly detected cable only marks the
            // input connected and leaves the add to the worker's stability check.
            if (!connected && IsInputConnected)
            {
                Log.Warn("DVI input {0} - {1} disconnected.", _inputIndex, Name);
                EnableAudio(false);
                IsInputConnected = false;
                InputResolution = new Size(0, 0);
                OnInputResolutionChanged();
                OnInputRemoved();
            }
            else if (connected && !IsInputConnected)
            {
                Log.Debug("DVI input {0} - {1} connected.", _inputIndex, Name);
                IsInputConnected = true;
            }
        }

        private void pci_FrameInputReceivedEvent(uint frame)
        {
            // Notifications arriving before Startup finishes or after Shutdown are ignored.
            if (IsRunning && _frameReceivedWorker != null)
            {
                // Only process odd frame indexes because the even ones are generated from information from the 
                // odd ones, so processing both results in processing uneccessary images.
                if (frame % 2 != 0)
                {
                    _frameReceivedWorker.Set();
                }
            }
        }

        #endregion

        #region Other Methods

        private void OnInputAdded()
        {
            _inputRemoved = false;
            // _inputRemoved is cleared even when nobody is subscribed, so a later removal can
            // still be reported.
            if (InputAdded != null && !_inputAdded)
            {
                _inputAdded = true;
                InputAdded(this, this);
            }
        }

        private void OnInputRemoved()
        {
            _inputAdded = false;
            if (InputRemoved != null && !_inputRemoved)
            {
                _inputRemoved = true;
                InputRemoved(this, this);
            }
        }

        private Task frameReceivedWorker_DoWork()
        {
            try
            {
                // Reads the smaller of the DMA buffer size and the byte count for the currently
                // recorded resolution.
                var amountToRead = Math.Min(_dmaMemory.NumberOfBytes, (uint)InputImageFormat.GetByteCount(InputResolution.Width, InputResolution.Height));

                var readResult = _pci.ReadVideoFrame(
                    _inputIndex,
                    _dmaMemory,
                    0,
                    amountToRead,
                    true
                    );

                if (readResult == null || !readResult.Success)
                {
                    Log.Warn("Failed to transfer incoming image");
                    return Task.FromResult(false);
                }

                UbiPixelFormat pixelFormat = InputImageFormat;

                // A frame whose detected size differs from the recorded resolution restarts the
                // stability count. A connected input is then dropped and adopts the new size, so
                // the next 30 matching frames can announce it again.
                if (readResult.DetectedHActive != InputResolution.Width || readResult.DetectedVActive != InputResolution.Height)
                {
                    _stableFramesReceived = 0;
                    Log.Debug("Detected resolution change on DVI {0} to {1}x{2}", _inputIndex, readResult.DetectedHActive, readResult.DetectedVActive);
                    if (IsInputConnected)
                    {
                        Log.Info("Removing DVI input #{0} due to a resolution change.", _inputIndex);

                        IsInputConnected = false;

                        InputResolution = new Size(readResult.DetectedHActive, readResult.DetectedVActive);

                        OnInputRemoved();
                        return Task.FromResult(false);
                    }
                }
                else
                {
                    if (_stableFramesReceived < MinStableFramesRequired)
                    {
                        // Frames larger than 2560 x 1600 never count toward stability, so such a
                        // source is never announced.
                        if (InputResolution.Width <= MaxHActive && InputResolution.Height <= MaxVActive)
                            _stableFramesReceived++;

                        // Example: on the 30th matching frame the count reaches 30, the input is
                        // marked connected and InputAdded fires; frames 1 to 29 return without
                        // being published.
                        if (_stableFramesReceived >= MinStableFramesRequired)
                        {
                            Log.Info("Detected new {0} x {1} DVI source on input #{2} - {3}", readResult.DetectedHActive, readResult.DetectedVActive, _inputIndex, Name);

                            InputResolution = new Size(readResult.DetectedHActive, readResult.DetectedVActive);

                            IsInputConnected = true;
                            OnInputAdded();
                        }
                        else // not ready yet
                        {
                            return Task.FromResult(false);
                        }
                    }

                }

                // Send the image to the layout engine

                OnVideoFrameAvailable(
                    this,
                    false,
                    new UncompressedVideoFrame(
                        _dmaMemory.DataBuffer,
                        pixelFormat,
                        readResult.DetectedHActive,
                        readResult.DetectedHActive,
                        readResult.DetectedVActive
                        )
                    );

                // True means a frame was published; false covers read failures, resolution changes
                // and frames still stabilizing.
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                // Any exception while reading or publishing is logged and reported as false
                // instead of being thrown.
                Log.Warn(ex, "Error while processing incoming frame for " + Name);
                return Task.FromResult(false);
            }
        }

        #endregion
    }

}
