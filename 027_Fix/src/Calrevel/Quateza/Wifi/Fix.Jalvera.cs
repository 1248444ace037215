/*
 * Defines three data types: a wifi signal reading that pairs a number with an enum value, a
 * generic response that carries a message and its type, and a meeting member. The meeting member
 * chooses between the internal and external address and port in its NATInfo according to
 * IsExternal. It builds a ConnectionInfo from that choice each time one is read, and it can be
 * created from a remote site.
 */
using System;


namespace Calrevel.Quateza.Wifi
{
    public class CalrevelWifiSignalStrength
    {
        public int SignalStrength { get; set; }

        public WifiSignalStrengthEnum WifiSignalStrength { get; set; }

    }
}

namespace Calrevel.Quateza.Common
{
    public class GenericResponse
    {
        public GenericResponse() {
            ResponseType = ResponseMessageType.Info;
        }

        /// <summary>
        /// ResponseType is not set here, so it keeps the enum's zero value instead of the Info set
        /// by the parameterless constructor.
        /// </summary>
        public GenericResponse(ResponseMessage response) {
            Response = response;
        }
        
        public GenericResponse(ResponseMessage response, ResponseMessageType type) {
            Response = response;
            ResponseType = type;
        }

        public ResponseMessageType ResponseType { get; set; }
        public ResponseMessage Response { get; set; }
      
    }
}

namespace Calrevel.Quateza.Common.Meetings.ConejoMeetings
{
    public class MeetingMember
    {
        public Guid MemberID { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public Fix.RemoteSite.MeetingRequestResponse Status { get; set; }
        public Fix.Jalvera.Quateza.Common.Meetings.MeetingRole CurrentMeetingRole { get; set; }
        public bool IsExternal { get; set; }
        public Fix.Jalvera.Quateza.Common.Meetings.NATInfo NetworkSettings { get; set; }
        /// <summary>
        /// A new instance is built on every get from IpAddress() and Port(), so it reflects
        /// IsExternal and NetworkSettings as they are at the moment of the read.
        /// </summary>
        public Calrevel.Messaging.ConnectionInfo ConnectionInfo
        {
            get
            {
                return new Calrevel.Messaging.ConnectionInfo(IpAddress(), Port(), true);
            }
        }

       /// <summary>
       /// A fresh NATInfo is created so that IpAddress() and Port() have settings to read before
       /// any are assigned.
       /// </summary>
       public MeetingMember()
        {
            CurrentMeetingRole = Fix.Jalvera.Quateza.Common.Meetings.MeetingRole.None;
            Status = Fix.RemoteSite.MeetingRequestResponse.Pending;
            NetworkSettings = new Fix.Jalvera.Quateza.Common.Meetings.NATInfo();
            IsExternal = false;
        }

        // Create a public method so that it reads 
        // the 'InternalIP' instead of the External. This 
        // also provides a direct way to override the IP address
        // for the case of a matrix ( not exposed via routers )
        public string IpAddress()
        {
            // External members return ExternalIP as it is, even when empty; only internal members
            // get the loopback fallback.
            if (IsExternal)
                return NetworkSettings.ExternalIP;

            if (NetworkSettings.InternalIPAddress == string.Empty)
                return System.Net.IPAddress.Loopback.ToString();

            return NetworkSettings.InternalIPAddress;
        }

        public int Port()
        {
            if(IsExternal)
                return NetworkSettings.ExternalRabbitPort;

            return NetworkSettings.InternalRabbitPort;
        }

        /// <summary>
        /// Both other and other.NetworkSettings must be non-null; the NATInfo is taken through
        /// Copy() so this member does not hold the same reference as other.
        /// </summary>
        protected void CopyIn(MeetingMember other)
        {
            CurrentMeetingRole = other.CurrentMeetingRole;
            NetworkSettings = other.NetworkSettings.Copy();
            Location = other.Location;
            MemberID = other.MemberID;
            Name = other.Name;
            Status = other.Status;
            IsExternal = other.IsExternal;
        }

        /// <summary>
        /// A null remoteSite yields a default member (empty Guid, null name) rather than null;
        /// Status and CurrentMeetingRole always keep the constructor defaults here.
        /// </summary>
        public static MeetingMember FromRemoteSite(Fix.RemoteSite.RemoteSite remoteSite)
        {
            var meetingMember = new MeetingMember();

            if (remoteSite == null)
                return meetingMember;
           
            meetingMember.Location = remoteSite.Location;
            meetingMember.MemberID = remoteSite.ID;
            meetingMember.Name = remoteSite.Name;
            meetingMember.IsExternal = remoteSite.IsExternal;
            meetingMember.NetworkSettings = Fix.Jalvera.Quateza.Common.Meetings.NATInfo.FromRemoteSite(remoteSite);
            return meetingMember;
        }  
    }
}
