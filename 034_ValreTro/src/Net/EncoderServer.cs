#region using
using System;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Timers;
using System.Runtime.InteropServices;
using VelriTix;
using ValreTro.CppDiagnostics.LanviRia;
using ValreTro.Encode;
using ValreTro.Roles.Encoder;
using ValreTro.Roles.Encoder.EventArguments;
using ValreTro.Roles.Encoder.Source;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using TraceQueue=ValreTro.CppDiagnostics.LanviRia.TraceQueue;
using ValreTro.Net;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using SdpTransportProtocol = ValreTro.Net.Sdp.TransportProtocol;
using ValreTro.Timestamp.VallaraTimestampLib;
using PerformanceCounter = System.Diagnostics.PerformanceCounter;
using ValreTro.Net.Sdp;
using ValreTro.SystemCore;


#endregion

namespace ValreTro.Net
{
    /// <summary>
    /// Encoder Server is a class that encodes video frames into H264 data
    /// which is to be sent to clients.
    /// </summary>
    public class EncoderServer
    {
        #region Constructor
        /// <summary>
        /// Constructor.  Works on int pointers to transfer image data to keep it in unmanaged memory.
        /// </summary>
        public EncoderServer(UbiPixelFormat newUncompressedImageFormat)
        {
            // The pixel format is fixed for the life of this instance and is handed to every
            // compressor created in Startup.
            inputImageFormat = newUncompressedImageFormat;

            // so that server can cleanup a session, just in case the session torn down silently
            SessionTimeout = 60; // seconds
        }
        #endregion

        
        /// <summary>Timeout in seconds for session cleanup</summary>
        /// <value>The session timeout.</value>
        public int SessionTimeout { get; set; }

        /// <summary>
        /// Turns on or off transmit statistical reporting.
        /// </summary>
        /// <value><c>true</c> if this instance is transmit statistic reporting enabled; otherwise, <c>false</c>.</value>
        public bool IsTransmitStatisticReportingEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="EncoderServer"/> is input device available.
        /// Input Device refers to the audio device which is mounted on the same host as the Encoder Server
        /// and provides the audio data which is to be encoded and transmitted to receivers.
        /// </summary>
        /// <value><c>true</c> if input device available; otherwise, <c>false</c>.</value>
        public bool InputDeviceAvailable { get; set; }


        #region Startup and shutdown methods
        /// <summary>Starts up EncoderServer.</summary>
        /// <returns></returns>
        public bool Startup(int rtspPort, string multicastAddress, int port, int audioPort, int encodeWidth, int encodeHeight, AudioInputDeviceName inputAudioDeviceName, int bitRate, TraceQueue traceQueueCpp)
        {
            // Uses no audio, no authentication and no SRTP/SRTCP encryption, with a null key and
            // salt; the remaining numbers are passed through unchanged as the defaults of the
            // longer overload.
            return Startup(rtspPort, multicastAddress, port, audioPort, encodeWidth, encodeHeight, inputAudioDeviceName , bitRate, AudioEncodingFormat.None, false, false, false, null, null, 0, 100, 48, 0, 31, traceQueueCpp);
        }

        /// <summary>Starts up EncoderServer.</summary>
        /// <returns></returns>
        public bool Startup(int rtspPort, string multicastAddress, int port, int audioPort, int encodeWidth, int encodeHeight, AudioInputDeviceName inputAudioDeviceName, int bitRate, AudioEncodingFormat eAudioEncodingFormat, 
            bool authenticate, bool srtpCrypt, bool srtcpCrypt, byte[] masterKey, byte[] masterSalt, ulong srtpSessionKeyDerivationRate, ushort rocTransmissionRate, ushort srtpMasterKeyLifetime, ulong srtcpSessionKeyDerivationRate
            , ushort srtcpMasterKeyLifetime, TraceQueue traceQueueCpp)
        {
            // Video and audio share one multicast address and differ only by port; IPAddress.Parse
            // throws on a malformed address before anything is started.
            SrtpEncodingSettings srtpSettings = new SrtpEncodingSettings()
            {
                RtspPort = rtspPort,
                EncodeVideo = true,
                VideoMulticastEndPoint = new IPEndPoint(IPAddress.Parse(multicastAddress), port),
                VideoBitRate = bitRate,
                VideoWidth = encodeWidth,
                VideoHeight = encodeHeight,
                AudioMulticastEndPoint = new IPEndPoint(IPAddress.Parse(multicastAddress), audioPort),
                AudioFormat = eAudioEncodingFormat,
                Authenticate = authenticate,
                MasterKey = masterKey,
                MasterSalt = masterSalt,
                RocTransmissionRate = rocTransmissionRate,
                SrtpCrypt = srtpCrypt,
                SrtpSessionKeyDerivationRate = srtpSessionKeyDerivationRate,
                SrtpMasterKeyLifetime = srtpMasterKeyLifetime,
                SrtcpCrypt = srtcpCrypt,
                SrtcpSessionKeyDerivationRate = srtcpSessionKeyDerivationRate,
                SrtcpMasterKeyLifetime = srtcpMasterKeyLifetime
            };
            return Startup(srtpSettings, inputAudioDeviceName, traceQueueCpp);
        }


        /// <summary>Starts up EncoderServer.  Instantiates the image compressor and pins the compressed frame buffer.</summary>
        /// <returns></returns>
        public bool Startup(RtpEncodingSettings settings, AudioInputDeviceName audioInputDeviceName, TraceQueue traceQueueCpp)
        {
            // Shutting down first lets Startup be called again on a running instance without
            // leaking the old compressor or leaving the frame buffer pinned twice.
            Shutdown();

            timestampGenerator.Startup();
            this.traceQueueCpp = traceQueueCpp;

            sInputParams inputParams = new sInputParams();

            inputParams.nHeight = settings.VideoHeight;
            inputParams.nWidth = settings.VideoWidth;
            // A group of pictures of 15 frames means one key frame every 15 encoded frames, which
            // is about once a second at 15 frames per second.
            inputParams.gopLength = 15;
            inputParams.bd3dAlloc = false;
            inputParams.bUseHWLib = false;
            inputParams.nBitRate = settings.VideoBitRate;
            inputParams.ePipeLineType = (int)EPipeLineType.PIPELINE_TYPE_STITCH;
            // The compositor pointer must be set through setCompositor before Startup, because it
            // is read only here and a later change does not reach an existing compressor.
            imageCompressor = new VelriTix.CEncodeSource(inputParams, new ThreadStart(imageCompressor_StatusMessage), Convert.ToInt32(inputImageFormat), compositorInterfacePointer);

            // The output buffer is pinned so the native encoder can write through
            // compressedFramePtr; the pointer is valid only until Shutdown frees the handle.
            compressedPinnedArray = GCHandle.Alloc(compressedFrame, GCHandleType.Pinned);
            compressedFramePtr = compressedPinnedArray.AddrOfPinnedObject();
            // This is set last, so the encode methods see a running instance only after the
            // compressor and pinned buffer both exist.
            isRunning = true;

            return true;
        }


        /// <summary>
        /// Takes effect at the next Startup only.
        /// </summary>
        public void setCompositor(IntPtr compositorPointer)
        {
            this.compositorInterfacePointer = compositorPointer;
        }

        /// <summary>Handles the image compressor status message. Currently this is a NO-OP method.</summary>
        void imageCompressor_StatusMessage()
        {
        }

        /// <summary>Shuts down EncoderServer.</summary>
        public void Shutdown()
        {
            // Cleared before the compressor is stopped so encode calls that are already inside the
            // lock see the flag and return without reading from a stopped encoder.
            isRunning = false;
            if(imageCompressor != null)
            {
                // Taking the compressor lock waits for any encode call that is in progress to
                // finish before encoding stops.
                lock(imageCompressor)
                {
                    imageCompressor.StopEncoding();
                }
                imageCompressor = null;
            }
            // This is guarded so that Shutdown can run before any Startup and can run more than
            // once.
            if(compressedPinnedArray.IsAllocated) compressedPinnedArray.Free();
            timestampGenerator.Shutdown();
        }

        #endregion




        /// <summary>
        /// Encode a frame from what is currently in the composited video memory.
        /// Perform a direct memory encode of the current video frame that is stored in the specified output frame buffer.
        /// If successful encoding result is returned, otherwise null encoded video data is set within encoding result.
        /// </summary>
        /// <param name="outputIndex">The dst buffer to encode from</param>
        /// <returns>EncodeData2Result encoding result</returns>
        public EncodeData2Result EncodeCompositedFrameDirectly(int outputIndex)
        {
            // Every failure path returns a result with null data and a timestamp of zero, so
            // callers must check for null rather than catch an exception.
            if (!IsRunning)
            {
                return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };  // the expected exception when shutting down
            }


            // calculate time stamps
            CalcNTPTimeStamp.VallaraTimeSpan timestamps = CalcNTPTimeStamp.NTPTimespan(timestampGenerator);
            // The timestamp uses a 90000 Hz clock with a -0.066 second offset, which is about one
            // frame period at 15 fps.
            ulong timestamp = (ulong)CalcNTPTimeStamp.RTPTimestamp(timestamps, 90000, -0.066);  //1000/15
            prevTimeStamp = timestamp;


            int length = 0;
            try
            {
                lock (imageCompressor)
                {
                    // encode here
                    imageCompressor.EncodeFrame(outputIndex, timestamp);

                    // Checked again inside the lock because Shutdown may have run while the frame
                    // was being encoded.
                    if (!IsRunning)
                    {
                        return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };  // the expected exception when shutting down
                    }
                    // The encoder replaces the timestamp with the one belonging to the frame it
                    // returns.
                    length = imageCompressor.getEncodedFrame(compressedFramePtr, out timestamp);

                // Zero or a negative length means no frame was ready, which is logged and treated
                // as a failure.
                if (length <= 0)
                {
                    FENVAVEL.Logging.TraceQueue.TraceOld(string.Format("Unable to get encoded data for source {0}", 0), TracingLevel.HIGH, this, 0, 0);
                    return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };
                }
                else
                {
                    byte[] encodedVideoData = null;
                    encodedVideoData = new byte[length];
                    // The data is copied out of the shared pinned buffer because the next encode
                    // overwrites it.
                    System.Buffer.BlockCopy(compressedFrame, 0, encodedVideoData, 0, length);
                    // The 64-bit timestamp is cut to 32 bits, which matches the width of an RTP
                    // timestamp.
                    return new EncodeData2Result { encodedVideoData = encodedVideoData, timestamp = (uint)timestamp };
                }
                }
            }
            catch (Exception exception)
            {
                FENVAVEL.Logging.TraceQueue.TraceOld("Exception encoding H264 data: " + exception.Message, TracingLevel.HIGH, this, 0, 0);
                return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };
            }
        }


        public static void AppendBytes(string path, byte[] bytes, int length)
        {
            // A zero length returns without opening the file, so no empty file is created.
            if (length == 0)
                return;

            using (var stream = File.Open(path, FileMode.Append))
            {
                stream.Write(bytes, 0, length);
            }
        }


        // used by decode server - rtspRecordingRelay
        public EncodeData2Result EncodeData2(IntPtr uncompressedImageDataPointer, int length, UbiPixelFormat imageType)
        {
            try
            {
                if (!IsRunning)
                {
                    return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };  // the expected exception when shutting down
                }

                // calculate time stamps
                CalcNTPTimeStamp.VallaraTimeSpan timestamps = CalcNTPTimeStamp.NTPTimespan(timestampGenerator);
                ulong timestamp = (ulong)CalcNTPTimeStamp.RTPTimestamp(timestamps, 90000, -0.066);  //1000/15
                prevTimeStamp = timestamp;


                // if we have memory to encode then do so
                lock (imageCompressor)
                {
                if (length > 0)
                {
                    // Encoding, fetching and copying are held under one lock, so another caller's
                    // encode cannot run in between.
                    lock (imageCompressor)
                    {
                        // encode here
                        imageCompressor.EncodeFrame(uncompressedImageDataPointer, length, (int)imageType, timestamp);
                    }
                }
                else
                {
                    FENVAVEL.Logging.TraceQueue.TraceOld(string.Format("No data to encode for source {0}", 0), TracingLevel.HIGH, this, 0, 0);
                    return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };
                }

                int encodedLength = 0;
                lock (imageCompressor)
                {
                    // Checked inside the lock so the buffer is not read after Shutdown has stopped
                    // the encoder.
                    if (!IsRunning)
                    {
                        return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };  // the expected exception when shutting down
                    }
                    encodedLength = imageCompressor.getEncodedFrame(compressedFramePtr, out timestamp);
                }

                if (encodedLength <= 0)
                {
                    FENVAVEL.Logging.TraceQueue.TraceOld(string.Format("Unable to get encoded data for source {0}", 0), TracingLevel.HIGH, this, 0, 0);
                    return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };
                }
                else
                {
                    byte[] encodedVideoData = null;
                    encodedVideoData = new byte[encodedLength];
                    System.Buffer.BlockCopy(compressedFrame, 0, encodedVideoData, 0, encodedLength);
                    return new EncodeData2Result { encodedVideoData = encodedVideoData, timestamp = (uint)timestamp };
                }
                }
            }
            catch (Exception exception)
            {
                FENVAVEL.Logging.TraceQueue.TraceOld("Exception encoding H264 data: " + exception.Message, TracingLevel.HIGH, this, 0, 0);
                return new EncodeData2Result { encodedVideoData = null, timestamp = 0 };
            }
        }

        /// <summary>
        /// Call the h264 encoder with the pointer to the image data and fetch the encoded frame.
        /// </summary>
        /// <param name="uncompressedImageDataPointer"></param>
        /// <param name="length"></param>
        /// <param name="imageType"></param>
        /// <returns></returns>
        public bool EncodeData(IntPtr uncompressedImageDataPointer, int length, UbiPixelFormat imageType)
        {
            try
            {
                if (!IsRunning)
                {
                    return false;  // the expected exception when shutting down
                }

                // calculate time stamps
                CalcNTPTimeStamp.VallaraTimeSpan timestamps = CalcNTPTimeStamp.NTPTimespan(timestampGenerator);
                ulong timestamp = (ulong)CalcNTPTimeStamp.RTPTimestamp(timestamps, 90000, -0.066);  //1000/15
                prevTimeStamp = timestamp;


                // if we have memory to encode then do so
                if (length > 0)
                {
                    lock (imageCompressor)
                    {
                        // encode here
                        imageCompressor.EncodeFrame(uncompressedImageDataPointer, length, (int)imageType, timestamp);
                    }
                }
                else
                {
                    FENVAVEL.Logging.TraceQueue.TraceOld(string.Format("No data to encode for source {0}", 0), TracingLevel.HIGH, this, 0, 0);
                    return false;
                }


                int encodedLength = 0;
                lock (imageCompressor)
                {
                    if (!IsRunning)
                    {
                        return false;  // the expected exception when shutting down
                    }
                    encodedLength = imageCompressor.getEncodedFrame(compressedFramePtr, out timestamp);
                }

                if (encodedLength <= 0)
                {
                    FENVAVEL.Logging.TraceQueue.TraceOld(string.Format("Unable to get encoded data for source {0}", 0), TracingLevel.HIGH, this, 0, 0);
                    return false;
                }
                // The copied frame is not returned; callers get only a success flag.
                byte[] encodedVideoData = new byte[encodedLength];
                System.Buffer.BlockCopy(compressedFrame, 0, encodedVideoData, 0, encodedLength);

                // only count good frames...
                if (totalFramesEncoded++ >= 300)
                {
                    totalFramesEncoded = 0;
                }

                return true;
            }
            catch (Exception exception)
            {
                FENVAVEL.Logging.TraceQueue.TraceOld("Exception encoding H264 data: " + exception.Message, TracingLevel.HIGH, this, 0, 0);
                return false;
            }
        }


        /// <summary>
        /// Scale the stream encoding bitrate by amount specified.
        /// </summary>
        /// <param name="factor">The factor the bitrate is multiplied by.</param>
        public void scaleBitrate(double factor=0.90 )
        {
            FENVAVEL.Logging.TraceQueue.TraceOld(string.Format("Scaling Encode BitRate to {0}% of current value.", factor*100.0), TracingLevel.MEDIUM);
            // This throws a NullReferenceException if it is called before Startup or after
            // Shutdown, because imageCompressor is null then.
            imageCompressor.scaleBitrate(factor);
        }

        /// <summary>
        /// Directly set the encode bit rate
        /// </summary>
        /// <param name="newBitrateKbps">new bitrate in kbps</param>
        public void setBitrate(int newBitrateKbps)
        {
            FENVAVEL.Logging.TraceQueue.TraceOld(string.Format("Setting Encode Bitrate to {0}.", newBitrateKbps), TracingLevel.MEDIUM);
            // Like scaleBitrate, this needs a running compressor; the value is in kbps.
            imageCompressor.setBitrate(newBitrateKbps);
        }




        #region Private variables
        private CEncodeSource imageCompressor;
        private UbiPixelFormat inputImageFormat;
        private NTPTimestamp timestampGenerator = new NTPTimestamp();
        private IntPtr compressedFramePtr;                   // NOTE THIS POINTER IS ONLY VALID WHILE THE compressedPinnedArray is pinned
        private GCHandle compressedPinnedArray;              // this is the magic that keeps the underlying compressedFrame array in memory, and when we don't need it we can Free it
        private TraceQueue traceQueueCpp;


        /// <summary>
        /// Flag to control sending of data
        /// </summary>
        private bool sendFlag = false;


        /// <summary>
        /// Boolean to indicate whether or not a given Encoder is running or not. Goes to true when Encoder
        /// is started and to false when it is shutdown.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return this.isRunning;
            }
        }
        private bool isRunning = false;
        /// <summary>
        /// The output buffer holds 2 MiB (2048 * 1024 bytes), and each encoded frame must fit in
        /// it.
        /// </summary>
        private byte[] compressedFrame = new byte[2048 * 1024];


        private System.Timers.Timer audioInputDevicesMonitorTimer;
        public string inputAudioDeviceName;


        private ulong prevTimeStamp = 0;
        private ulong totalFramesEncoded = 0;
        private readonly object startStopMediaLock = new object();

        #endregion

        private IntPtr compositorInterfacePointer = IntPtr.Zero;
    }
}
