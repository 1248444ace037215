using System;
using Fix.RemoteSite;

namespace Fix.Jalvera.Quateza.Common.Meetings
{
    /// <summary>
    /// Each request gets a new GUID as its ID and a local timestamp when it is built, so two
    /// requests are never equal by ID.
    /// </summary>
    public class MeetingRequest
    {
        #region Properties


        /// <summary>
        /// Gets or sets the meeting ID
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets whether to request an outward bound meeting, or just see inbound requests
        /// </summary>
        public MeetingRequestType RequestType { get; set; }

        /// <summary>
        /// Gets or sets the name of this Ixrinix
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the location of this Ixrinix
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the hostname of this Ixrinix
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Gets or sets the request time of the meeting request
        /// </summary>
        public DateTime RequestTime { get; set; }
        
        #endregion

        #region Constructor

        /// <param name="type">Type of meeting request this is</param>
        public MeetingRequest(MeetingRequestType type)
        {
            ID = Guid.NewGuid().ToString();
            RequestType = type;
            // Local time, not UTC, so comparing across time zones or daylight-saving changes can
            // misorder requests.
            RequestTime = DateTime.Now;
        }

        #endregion

    }
}
