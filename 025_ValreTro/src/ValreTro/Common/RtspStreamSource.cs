using System;
using System.Runtime.Serialization;
using System.Windows;
using Calrevel.Common;

namespace ValreTro.Common
{
    [DataContract]
    public class RtspStreamSource : NetworkVideoSource
    {
        private string videoFileName;

        /// <summary>
        /// The type tag is fixed for this class rather than stored, so it cannot be changed after
        /// construction.
        /// </summary>
        public override SourceType Type { get { return SourceType.RtspStream; } }

        [DataMember]
        public string VideoFileName
        {
            get
            {
                return videoFileName;
            }
            set
            {
                if (videoFileName != value)
                {
                    videoFileName = value;
                    OnPropertyChanged("VideoFileName");
                }
            }
        }

        private bool isSystemGenerated = false;
        [DataMember]
        public bool IsSystemGenerated
        {
            get
            {
                return isSystemGenerated;
            }
            set
            {
                if (isSystemGenerated != value)
                {
                    isSystemGenerated = value;
                    OnPropertyChanged("IsSystemGenerated");
                }
            }
        }

        int keepAliveInterval = 10;
        [DataMember]
        public int KeepAliveInterval
        {
            get
            {
                return keepAliveInterval;
            }
            set
            {
                if(keepAliveInterval != value)
                {
                    keepAliveInterval = value;
                    OnPropertyChanged("KeepAliveInterval");
                }
            }
        }

        private bool isUnicast = false;
        [DataMember]
        public bool IsUnicast
        {
            get
            {
                return isUnicast;
            }
            set
            {
                if (isUnicast != value)
                {
                    isUnicast = value;
                    OnPropertyChanged("IsUnicast");
                }
            }
        }

        private bool isAudioAvailable = true;
        [DataMember]
        public bool IsAudioAvailable
        {
            get
            {
                return isAudioAvailable;
            }
            set
            {
                if (isAudioAvailable != value)
                {
                    isAudioAvailable = value;
                    OnPropertyChanged("IsAudioAvailable");
                }
            }
        }

        private string userName;
        [DataMember]
        public string UserName 
        { 
            get 
            { 
                return userName; 
            } 
            set 
            { 
                if (userName != value) 
                { 
                    userName = value;
                    OnPropertyChanged("UserName");
                }
            }
        }

        private string passWord;
        [DataMember]
        public string Password
        {
            get
            {
                return passWord;
            }
            set
            {
                if (passWord != value)
                {
                    passWord = value;
                    OnPropertyChanged("Password");
                }
            }
        }
        
        /// <summary>
        /// 554 is the standard RTSP port, used until a caller assigns another.
        /// </summary>
        public RtspStreamSource()
        {
            Port = 554;
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so the 554 default is not
        /// applied here; Port ends up as whatever the base CopyFrom leaves.
        /// </summary>
        public RtspStreamSource(Source source)
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Shared fields are copied by the base first. The RTSP-specific fields are copied only
        /// when the source is also an RtspStreamSource; otherwise they keep their current values.
        /// </summary>
        public override void CopyFrom(Source copyFrom)
        {
            base.CopyFrom(copyFrom);
            RtspStreamSource rtspStreamSource = copyFrom as RtspStreamSource;
            if (rtspStreamSource != null)
            {
                VideoFileName = rtspStreamSource.VideoFileName;
                KeepAliveInterval = rtspStreamSource.KeepAliveInterval;
                IsSystemGenerated = rtspStreamSource.IsSystemGenerated;
                IsUnicast = rtspStreamSource.IsUnicast;
                IsAudioAvailable = rtspStreamSource.IsAudioAvailable;
                UserName = rtspStreamSource.UserName;
                Password = rtspStreamSource.Password;
            }
        }

        /// <summary>
        /// The RTSP fields are compared whatever the flag says, and only then is the base
        /// comparison run with the caller's flag. Any object that is not an RtspStreamSource
        /// compares unequal.
        /// </summary>
        public override bool Equals(object obj, bool compareDynamicWallProperties)
        {
            RtspStreamSource compareObject = obj as RtspStreamSource;
            if (compareObject == null)
                return false;
            if (compareObject.VideoFileName != VideoFileName)
                return false;
            if (compareObject.KeepAliveInterval != KeepAliveInterval)
                return false;
            if (compareObject.IsSystemGenerated != IsSystemGenerated)
                return false;
            if (compareObject.IsUnicast != IsUnicast)
                return false;
            if (compareObject.IsAudioAvailable != IsAudioAvailable)
                return false;
            if (compareObject.UserName != UserName)
                return false;
            if (compareObject.Password != Password)
                return false;

            return base.Equals(obj, compareDynamicWallProperties);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns a new object built by the copy constructor, so the clone gets its values through
        /// CopyFrom.
        /// </summary>
        public override object Clone()
        {
            return new RtspStreamSource(this);
        }

        public override string ToString()
        {
            return string.Format("{0} : {1}", Address, Port);
        }

        /// <summary>
        /// With Port 554 and no file name the URL ends in ":554". With VideoFileName "live" it ends
        /// in ":554/live". A null or empty name drops the trailing slash entirely.
        /// </summary>
        public string GetRtspServerConnectionString()
        {
            if (string.IsNullOrEmpty(videoFileName))
                return string.Format("rtsp://{0}:{1}", Address, Port);
            else
                return string.Format("rtsp://{0}:{1}/{2}", Address, Port, VideoFileName);
        }
    }
}
