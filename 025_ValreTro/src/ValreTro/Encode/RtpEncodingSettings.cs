/*
 * Holds RTSP and RTP encoding options for video and audio and reports changes through
 * PropertyChangedBase. Each public setter compares the new value with the stored one and raises
 * OnPropertyChanged with the property's name only when they differ, so assigning the current value
 * again notifies nobody.
 */
using System.Net;
using ValreTro.Common;
using Calrevel;

namespace ValreTro.Encode
{
    public class RtpEncodingSettings : PropertyChangedBase
    {
        private int rtspPort;
        /// <summary>
        /// Video and audio encoding both start on and the audio format starts as AAC. Other fields
        /// start at their type defaults: the port, sizes and bitrate are 0 and the end points are
        /// null until set.
        /// </summary>
        private bool encodeVideo = true;
        private bool encodeAudio = true;
        private IPEndPoint videoMulticastEndPoint;
        private int videoWidth;
        private int videoHeight;
        private int videoBitRate;
        private bool autoBitrateAdjust;
        private VideoOptimizationMode optimizationMode;
        private IPEndPoint audioMulticastEndPoint;
        private AudioEncodingFormat audioFormat = AudioEncodingFormat.AAC;

        public int RtspPort
        {
            get
            {
                return rtspPort;
            }
            set
            {
                // The string passed to OnPropertyChanged must match the property name, because
                // listeners identify the changed property by that name.
                if (rtspPort != value)
                {
                    rtspPort = value;
                    OnPropertyChanged("RtspPort");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether video is encoded.
        /// </summary>
        public bool EncodeVideo
        {
            get
            {
                return encodeVideo;
            }
            set
            {
                if (encodeVideo != value)
                {
                    encodeVideo = value;
                    OnPropertyChanged("EncodeVideo");
                }
            }
        }

        public IPEndPoint VideoMulticastEndPoint
        {
            get
            {
                return videoMulticastEndPoint;
            }
            set
            {
                // IPEndPoint does not overload the != operator, so this compares references, and a
                // new end point with the same address and port still raises a notification.
                if (videoMulticastEndPoint != value)
                {
                    videoMulticastEndPoint = value;
                    OnPropertyChanged("VideoMulticastEndPoint");
                }
            }
        }

        /// <summary>
        /// Gets or sets video width in pixels.
        /// </summary>
        public int VideoWidth
        {
            get
            {
                return videoWidth;
            }
            set
            {
                // No range check is made, so zero or negative sizes are stored and announced as
                // given.
                if (videoWidth != value)
                {
                    videoWidth = value;
                    OnPropertyChanged("VideoWidth");
                }
            }
        }

        /// <summary>
        /// Gets or sets video height in pixels.
        /// </summary>
        public int VideoHeight
        {
            get
            {
                return videoHeight;
            }
            set
            {
                if (videoHeight != value)
                {
                    videoHeight = value;
                    OnPropertyChanged("VideoHeight");
                }
            }
        }

        /// <summary>
        /// Gets or sets segment target bitrate in Kbps.
        /// </summary>
        public int VideoBitRate
        {
            get
            {
                return videoBitRate;
            }
            set
            {
                // Stored as given, in Kbps, with no conversion or bounds check.
                if (videoBitRate != value)
                {
                    videoBitRate = value;
                    OnPropertyChanged("VideoBitRate");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether video parameters are optimized automatically.
        /// </summary>
        public bool AutoBitrateAdjust
        {
            get
            {
                return autoBitrateAdjust;
            }
            set
            {
                // Only the flag is stored; setting it does not change VideoBitRate in this class.
                if (autoBitrateAdjust != value)
                {
                    autoBitrateAdjust = value;
                    OnPropertyChanged("AutoBitrateAdjust");
                }
            }
        }

        /// <summary>
        /// Gets or sets video optimization mode.
        /// </summary>
        public VideoOptimizationMode OptimizationMode
        {
            get
            {
                return optimizationMode;
            }
            set
            {
                // Enum values are compared directly, so choosing the current mode again is silent.
                if (optimizationMode != value)
                {
                    optimizationMode = value;
                    OnPropertyChanged("OptimizationMode");
                }
            }
        }

        public IPEndPoint AudioMulticastEndPoint
        {
            get
            {
                return audioMulticastEndPoint;
            }
            set
            {
                // Compares references, as the video end point does.
                if (audioMulticastEndPoint != value)
                {
                    audioMulticastEndPoint = value;
                    OnPropertyChanged("AudioMulticastEndPoint");
                }
            }
        }

        public AudioEncodingFormat AudioFormat
        {
            get
            {
                return audioFormat;
            }
            set
            {
                if (audioFormat != value)
                {
                    audioFormat = value;
                    OnPropertyChanged("AudioFormat");
                }
            }
        }

    }
}
