using System;
using Calrevel.Messaging;

namespace Fix.Jalvera.Quateza.Common.Meetings
{
    public class MeetingViewingInfo
    {
        #region Properties

        /// <summary>
        /// Gets or sets the connection information
        /// </summary>
        public ConnectionInfo ConnectionInfo { get; set; }

        /// <summary>
        /// Gets or sets the NAT network settings
        /// </summary>
        public NATInfo NetworkSettings { get; set; }

        /// <summary>
        /// Gets or sets whether or not this type is External
        /// </summary>
        public bool IsExternal { get; set; }

        /// <summary>
        /// Gets or sets the number of outputs
        /// </summary>
        public int NumberOfOutputs { get; set; }

        /// <summary>
        /// Gets or sets what output is viewable in the meeting
        /// </summary>
        public PrimaryDisplay PrimaryDisplay { get; set; }

        /// <summary>
        /// Gets or sets if the whiteboard is on
        /// </summary>
        public bool IsWhiteboardOn { get; set; }

        /// <summary>
        /// Gets or sets the RTSP username
        /// </summary>
        public string RtspUsername { get; set; }

        /// <summary>
        /// Gets or sets the RTSP password
        /// </summary>
        public string RtspPassword { get; set; }

        #endregion

        public override string ToString()
        {
            // The string includes the RTSP password in plain text. NetworkSettings may be null, in
            // which case it shows empty values.
            return $"{ConnectionInfo} (NAT Enabled: {NetworkSettings?.IsEnabled}, ExtIP:{NetworkSettings?.ExternalIP}) {RtspUsername}:{RtspPassword}";
        }

        /// <summary>
        /// Value equality over all eight properties. NetworkSettings and ConnectionInfo use their
        /// own Equals, and null matches only null.
        /// </summary>
        public override bool Equals(object obj)
        {
            var viewingInfo = obj as MeetingViewingInfo;
            if (viewingInfo == null) return false;

            return Object.Equals(ConnectionInfo, viewingInfo.ConnectionInfo) &&
                   Object.Equals(NetworkSettings, viewingInfo.NetworkSettings) &&
                   IsExternal.Equals(viewingInfo.IsExternal) &&
                   NumberOfOutputs == viewingInfo.NumberOfOutputs &&
                   PrimaryDisplay == viewingInfo.PrimaryDisplay &&
                   IsWhiteboardOn.Equals(viewingInfo.IsWhiteboardOn) &&
                   string.Equals(RtspUsername, viewingInfo.RtspUsername) &&
                   string.Equals(RtspPassword, viewingInfo.RtspPassword);
        }

        /// <summary>
        /// Combines the same fields as Equals, multiplying by 397 and XOR-ing, so equal objects
        /// hash alike. Overflow wraps under unchecked.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (ConnectionInfo != null ? ConnectionInfo.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (NetworkSettings != null ? NetworkSettings.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ IsExternal.GetHashCode();
                hashCode = (hashCode*397) ^ NumberOfOutputs;
                hashCode = (hashCode*397) ^ (int) PrimaryDisplay;
                hashCode = (hashCode*397) ^ IsWhiteboardOn.GetHashCode();
                hashCode = (hashCode*397) ^ (RtspUsername != null ? RtspUsername.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (RtspPassword != null ? RtspPassword.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
