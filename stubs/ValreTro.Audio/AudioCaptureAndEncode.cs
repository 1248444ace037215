// STAND-IN: ValreTro.Audio.UbiIppAudioLibrary.AudioCaptureAndEncode (native audio library: Windows audio
// capture plus an AAC-LC / MP3 / G.711 u-law encoder). No audio input device exists here: the device count
// is 0, no input is available, Startup fails and the capture callback is never called.
using System;

namespace ValreTro.Audio.UbiIppAudioLibrary
{
    public class AudioCaptureAndEncode
    {
        readonly IntPtr traceQueueImpl;
        readonly Delegate onAudioCapture;

        /// <summary>
        /// onAudioCapture is called with (IntPtr data, uint size, uint seconds, uint microseconds) for
        /// each encoded frame.
        /// </summary>
        public AudioCaptureAndEncode(IntPtr traceQueueImpl, Delegate onAudioCapture)
        {
            this.traceQueueImpl = traceQueueImpl;
            this.onAudioCapture = onAudioCapture;
        }

        public static uint GetInputDeviceCount()
        {
            return 0;
        }

        public static bool IsMicAvailable()
        {
            return false;
        }

        public static bool IsLineinAvailable()
        {
            return false;
        }

        public void SetAACLCAudioFormat()
        {
        }

        public void SetMP3AudioFormat()
        {
        }

        public void SetPCMU8000OneChannelAudioFormat()
        {
        }

        /// <summary>
        /// Opens the named capture device; false, since no device exists.
        /// </summary>
        public bool Startup(string deviceName, int channels, int samplingFrequency, int bitRate, int bitsPerSample, int captureSize, IntPtr config, int configLength)
        {
            return false;
        }

        public void Shutdown()
        {
        }
    }
}
