/*
 * Picks an RTP audio payload format from the transcode settings, then starts native audio capture
 * once an input device is present. After Startup, a one-shot timer rearmed after every check polls
 * the input device count about every five seconds. When devices appear after none were seen, the
 * timer starts capture-and-encode for the configured input in the chosen format. The native
 * encoder calls back with encoded buffers, which are copied into managed arrays, stamped with an
 * NTP-style time and raised through the audio-encoded event. The isRunning flag is shared by the
 * timer callback, the native callback and Shutdown, and gates all three.
 */
using FENVAVEL.Logging;
using System;
using System.Runtime.InteropServices;
using System.Threading;

using ValreTro.Net;
using ValreTro.Net.Rtp;
using ValreTro.Net.Sdp;
using ValreTro.SystemCore;
using calrevelAudio = ValreTro.Audio.UbiIppAudioLibrary;
using ValreTro.Encode;

namespace ValreTro.Roles.Encoder
{
    public class EncodedAudioSource
    {
        /// <summary>
        /// Raised once per encoded buffer with the copied bytes and its capture time, on the thread
        /// that runs the native callback.
        /// </summary>
        public event ValreTro.Net.AVResource.AudioEncodedEventHandler     audioEncodedEventHandler;

        protected readonly TraceQueue Log;

        /// <summary>
        /// Set only for AAC, AAC_MP4, MP3 and PCMU8000. Its runtime type later selects which
        /// encoder setup StartAudioCapture runs.
        /// </summary>
        RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters;

        /// <summary>
        /// Matches the callback the native encoder invokes. It carries the data pointer, the byte
        /// count and the capture time split into seconds and microseconds.
        /// </summary>
        delegate void OnAudioCapture(IntPtr data, UInt32 size, uint captureCompleteAtSeconds, uint captureCompleteAtMicroSeconds);

        AudioInputDeviceName audioDeviceInputName;
        calrevelAudio.AudioCaptureAndEncode audioCaptureAndEncode = null;
        System.Threading.Timer audioDeviceStatusCheck = null;
        /// <summary>
        /// Keeps the callback delegate referenced by this object, so it stays reachable for as long
        /// as the native encoder may call it.
        /// </summary>
        OnAudioCapture onAudioCapture;
        ValreTro.CppDiagnostics.LanviRia.TraceQueue traceQueueCpp;
        bool isRunning;
        /// <summary>
        /// Used as a marker rather than a true count. It becomes 1 once capture has been started,
        /// and 0 after the device count drops to zero.
        /// </summary>
        UInt32 capturingAudioDeviceCount;
        /// <summary>
        /// Device name table. The Start methods use entries 1 to 3, and entry 0 is never passed to
        /// the encoder.
        /// </summary>
        string[] AudioInputDeviceNameString = { "None", "mic", "line in", "stereo mix" };

        public EncodedAudioSource(BeginTranscodeOperationEventArgs e,
                                    AudioInputDeviceName audioDeviceInputName,
                                  ValreTro.CppDiagnostics.LanviRia.TraceQueue traceQueueCpp)
        {
            Log = new TraceQueue(this);
            // Fallback RTP port, used when the settings carry no audio multicast endpoint.
            int port = 5000;

            if(e.Settings.AudioMulticastEndPoint != null)
                port = e.Settings.AudioMulticastEndPoint.Port;

            // Formats not listed here leave the parameters null, so StartAudioCapture matches no
            // branch and starts nothing.
            switch (e.Settings.AudioFormat)
            {
                case AudioEncodingFormat.AAC:
                case AudioEncodingFormat.AAC_MP4:
                    rtpPacketMediaFormatParameters = new RtpPacketMediaFormatParametersAACHbrAudio(port);
                    break;
                case AudioEncodingFormat.MP3:
                    rtpPacketMediaFormatParameters = new RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio(port);
                    break;
                case AudioEncodingFormat.PCMU8000:
                    rtpPacketMediaFormatParameters = new RtpPacketMediaFormatParametersPCMULawAudio(port);
                    break;
            }

            this.audioDeviceInputName = audioDeviceInputName;
            this.onAudioCapture = OnAudioCaptureHandler;
            this.traceQueueCpp = traceQueueCpp;

            this.isRunning = false;
            capturingAudioDeviceCount = 0;
        }

        public MediaDescription AudioMediaDescription()
        {
            return rtpPacketMediaFormatParameters.MediaDescription;
        }

        /// <summary>
        /// Timer callback. The timer field is copied into a local first, because Shutdown may null
        /// and dispose the field while this method runs.
        /// </summary>
        void OnAudioDeviceStatusCheck(Object state)
        {
            System.Threading.Timer timer = audioDeviceStatusCheck;
            if (!isRunning || timer == null)
                return;

            UInt32 newCaptureAudioDeviceCount = 0;

            try
            {
                // Disarms the timer for the duration of the check, so a slow native device query
                // cannot overlap another firing.
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                newCaptureAudioDeviceCount = calrevelAudio.AudioCaptureAndEncode.GetInputDeviceCount();

                // Acts only when the count changes. Example: the marker is 0 and the query returns
                // 2, so capture starts for the configured input if that input is available; stereo
                // mix is started without an availability check.
                if (capturingAudioDeviceCount != newCaptureAudioDeviceCount)
                {
                    if (capturingAudioDeviceCount == 0 && newCaptureAudioDeviceCount != 0)
                    {
                        if (audioDeviceInputName == AudioInputDeviceName.MIC &&
                            calrevelAudio.AudioCaptureAndEncode.IsMicAvailable())
                        {
                            StartMicAudioCapture();
                            capturingAudioDeviceCount = 1;
                        }
                        if (audioDeviceInputName == AudioInputDeviceName.LINEIN &&
                            calrevelAudio.AudioCaptureAndEncode.IsLineinAvailable())
                        {
                            StartLineInAudioCapture();
                            capturingAudioDeviceCount = 1;
                        }
                        if (audioDeviceInputName == AudioInputDeviceName.STEREO_MIX)
                        {
                            StartStereoMixAudioCapture();
                            capturingAudioDeviceCount = 1;
                        }
                    }

                    // When every device is gone the marker returns to 0, so the next non-zero
                    // count starts capture again.
                    if (newCaptureAudioDeviceCount == 0)
                        capturingAudioDeviceCount = 0;
                }
            }
            catch (Exception e)
            {
                // Errors are logged at verbose level and swallowed. The finally block still rearms
                // polling.
                TraceQueue.TraceOld(e, TracingLevel.VERBOSE);
            }
            finally
            {
                // Rearms as a one-shot timer with a 5-second delay and a zero period, only while
                // running. A disposed timer from a concurrent Shutdown is ignored.
                if (isRunning)
                {
                    try
                    {
                        timer.Change(new TimeSpan(0, 0, 0, 5),
                                     new TimeSpan(0, 0, 0, 0));
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        void StartMicAudioCapture()
        {
            StartAudioCapture(AudioInputDeviceNameString[1]);
        }

        void StartLineInAudioCapture()
        {
            StartAudioCapture(AudioInputDeviceNameString[2]);
        }

        void StartStereoMixAudioCapture()
        {
            StartAudioCapture(AudioInputDeviceNameString[3]);
        }

        /// <summary>
        /// Dispatches on the runtime type of the format parameters. A null or unmatched type starts
        /// nothing.
        /// </summary>
        void StartAudioCapture(string deviceName)
        {
            if (rtpPacketMediaFormatParameters is RtpPacketMediaFormatParametersAACHbrAudio)
            {
                StartupAudioCaptureAndEncodeToAAC((RtpPacketMediaFormatParametersAACHbrAudio)rtpPacketMediaFormatParameters, deviceName);
            }
            else if (rtpPacketMediaFormatParameters is RtpPacketMediaFormatParametersPCMULawAudio)
            {
                StartupAudioCaptureAndEncodeToPCMUlaw((RtpPacketMediaFormatParametersPCMULawAudio)rtpPacketMediaFormatParameters, deviceName);
            }
            else if (rtpPacketMediaFormatParameters is RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio)
            {
                StartupAudioCaptureAndEncodeToMpeg1Or2Layer3((RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio)rtpPacketMediaFormatParameters, deviceName);
            }
        }

        /// <summary>
        /// Passes the native trace queue pointer, or zero when no C++ trace queue was supplied,
        /// then configures AAC-LC. The codec config blob is the only extra input.
        /// </summary>
        void StartupAudioCaptureAndEncodeToAAC(RtpPacketMediaFormatParametersAACHbrAudio tmp, string deviceName)
        {
            IntPtr p_traceQueue = IntPtr.Zero;
            if (traceQueueCpp != null)
            {
                p_traceQueue = traceQueueCpp.GetImpl();
            }

            audioCaptureAndEncode = new calrevelAudio.AudioCaptureAndEncode(p_traceQueue, onAudioCapture);
            audioCaptureAndEncode.SetAACLCAudioFormat();

            // The cloned config is pinned so native code receives a fixed address during Startup.
            // The handle is freed after the call.
            Byte[] config = (Byte[])tmp.Config.Clone();
            GCHandle config_pinned = GCHandle.Alloc(config, GCHandleType.Pinned);
            IntPtr config_ptr = config_pinned.AddrOfPinnedObject();

            // On failure the encoder reference is dropped. The parameter log line below is still
            // written either way.
            if (!audioCaptureAndEncode.Startup(deviceName,
                            tmp.Channels, tmp.SamplingFrequency, tmp.AudioBitRate,
                            tmp.BitsPerSample, tmp.CaptureSize,
                            config_ptr, config.Length))
            {
                audioCaptureAndEncode = null;
            }

            Log.Info("Channels {0}, Sample rate {1} Bitrate {2} B/S {3} and capSize {4}",
              tmp.Channels, tmp.SamplingFrequency, tmp.AudioBitRate, tmp.BitsPerSample, tmp.CaptureSize);

            config_pinned.Free();
            // Only the first two bytes of the local copy of the Config array are zeroed after startup.
            Array.Clear(config, 0, 2);
        }

        /// <summary>
        /// Same flow as the AAC setup, but with no config blob: it passes a zero pointer and length
        /// 0 to Startup.
        /// </summary>
        void StartupAudioCaptureAndEncodeToMpeg1Or2Layer3(RtpPacketMediaFormatParametersMpeg1Or2Layer3Audio tmp, string deviceName)
        {
            IntPtr p_traceQueue = IntPtr.Zero;
            if (traceQueueCpp != null)
            {
                p_traceQueue = traceQueueCpp.GetImpl();
            }

            audioCaptureAndEncode = new calrevelAudio.AudioCaptureAndEncode(p_traceQueue, onAudioCapture);
            audioCaptureAndEncode.SetMP3AudioFormat();

            if (!audioCaptureAndEncode.Startup(deviceName,
                            tmp.Channels, tmp.SamplingFrequency, (int)tmp.AudioBitRate,
                            tmp.BitsPerSample, tmp.CaptureSize,
                            IntPtr.Zero,0))
            {
                audioCaptureAndEncode = null;
            }
        }

        /// <summary>
        /// Same flow as MP3, with the single-channel PCMU 8000 format selected before Startup.
        /// </summary>
        void StartupAudioCaptureAndEncodeToPCMUlaw(RtpPacketMediaFormatParametersPCMULawAudio tmp, string deviceName)
        {
            IntPtr p_traceQueue = IntPtr.Zero;
            if (traceQueueCpp != null)
            {
                p_traceQueue = traceQueueCpp.GetImpl();
            }

            audioCaptureAndEncode = new calrevelAudio.AudioCaptureAndEncode(p_traceQueue, onAudioCapture);
            audioCaptureAndEncode.SetPCMU8000OneChannelAudioFormat();

            if (!audioCaptureAndEncode.Startup(deviceName,
                            tmp.Channels, tmp.SamplingFrequency, (int)tmp.AudioBitRate,
                            tmp.BitsPerSample, tmp.CaptureSize,
                            IntPtr.Zero,0))
            {
                audioCaptureAndEncode = null;
            }
        }

        /// <summary>
        /// Calls Shutdown first, so a repeated Startup replaces the earlier timer and encoder.
        /// Capture itself begins only when the first poll, about 5 seconds later, finds devices.
        /// Always returns true.
        /// </summary>
        public bool Startup()
        {
            Shutdown();

            isRunning = true;

            audioDeviceStatusCheck = new System.Threading.Timer(this.OnAudioDeviceStatusCheck);
            audioDeviceStatusCheck.Change(new TimeSpan(0, 0, 0, 5),
                                          new TimeSpan(0, 0, 0, 0));

            return true;
        }

        /// <summary>
        /// Clears isRunning before anything else, so callbacks already in flight return early. The
        /// timer and the encoder are released in separate try blocks, so a failure disposing the
        /// timer still lets the encoder shut down.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                isRunning = false;

                if (audioDeviceStatusCheck != null)
                {
                    audioDeviceStatusCheck.Change(Timeout.Infinite, Timeout.Infinite);
                    audioDeviceStatusCheck.Dispose();
                    audioDeviceStatusCheck = null;
                }
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld(e, TracingLevel.VERBOSE);
            }

            try
            {
                if (audioCaptureAndEncode != null)
                {
                    audioCaptureAndEncode.Shutdown();
                    audioCaptureAndEncode = null;
                }
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld(e, TracingLevel.VERBOSE);
            }
        }

        /// <summary>
        /// Native capture callback. It turns one encoded buffer into an event with an NTP-style
        /// timestamp.
        /// </summary>
        public void OnAudioCaptureHandler(IntPtr pData, UInt32 size, uint captureCompleteAtSeconds, uint captureCompleteAtMicroSeconds)
        {
            // A zero size or a stopped source ends delivery. In that case the microseconds
            // argument is logged as the error code.
            if (!isRunning || size == 0)
            {
                Log.Info("Audio Capture Stops. Error code: {0}", captureCompleteAtMicroSeconds);
                return;
            }

            CalcNTPTimeStamp.VallaraTimeSpan ntpTimespan = new CalcNTPTimeStamp.VallaraTimeSpan();
            // A zero seconds value means no capture time was supplied, so the current NTP time
            // span is used. Otherwise, for example, 100 seconds and 250000 microseconds give
            // 100.25.
            if(captureCompleteAtSeconds == 0)
            {
                ntpTimespan = CalcNTPTimeStamp.NTPTimespan();
            }
            else
            { 
                double tmp2 = captureCompleteAtMicroSeconds / 1000000.0;
                ntpTimespan.seconds = captureCompleteAtSeconds + tmp2;
            }

            // Copies exactly size bytes out of the native buffer before raising the event.
            // Handlers therefore receive a managed array of their own.
            Byte[] b = new byte[size];
            Marshal.Copy(pData, b, 0, (int)size);
            if (audioEncodedEventHandler != null)
                audioEncodedEventHandler(this, b, ntpTimespan);

            return;
        }
    }
}
