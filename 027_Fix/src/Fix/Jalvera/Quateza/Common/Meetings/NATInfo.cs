/*
 * Holds a site's internal and external addresses and ports for its message connection and its RTP,
 * RTCP and RTSP media streams. There is one RTP/RTCP pair for each display and one for line-out
 * audio. A new instance starts from fixed defaults, and FromRemoteSite fills in one address side
 * from an address book entry. Copy duplicates every setting, while HasChanges and Equals compare
 * two instances property by property, so callers can tell whether the settings differ.
 */
using System;
using Fix.RemoteSite;
using FENVAVEL.Logging;
using Calrevel.Messaging;

namespace Fix.Jalvera.Quateza.Common.Meetings
{
    public class NATInfo
    {
        //Current internal settings
        public bool IsEnabled { get; set; }
        public string InternalIPAddress { get; set; }
        public int InternalRabbitPort { get; set; }

        //external settings
        public string ExternalIP { get; set; }
        public int ExternalRabbitPort { get; set; }

        //Default setting for rtp and rtcp when display is A
        public int RtpPortA { get; set; }
        public int RtcpPortA { get; set; }

        public int ExternalRtpPortA { get; set; }
        public int ExternalRtcpPortA { get; set; }

        //Default setting for rtp and rtcp when display is B
        public int RtpPortB { get; set; }
        public int RtcpPortB { get; set; }

        public int ExternalRtpPortB { get; set; }
        public int ExternalRtcpPortB { get; set; }

        //Default setting for lineout
        public int RtpAudio { get; set; }
        public int RtcpAudio { get; set; }

        public int ExternalRtpAudio { get; set; }
        public int ExternalRtcpAudio { get; set; }

        public int RtspPort { get; set; }
        public int ExternalRtspPort { get; set; }


        public NATInfo()
        {
            InternalIPAddress = string.Empty;
            // The message port defaults to Config.MessagePortSecure, and the external message port
            // copies it, so both sides start on the same port.
            InternalRabbitPort = Config.MessagePortSecure;

            // ExternalIP copies the empty internal address, so both addresses start as empty
            // strings rather than null, which HasChanges needs because it calls Equals on them.
            ExternalIP = InternalIPAddress; //By default we could be inside the customer so they should specify
            ExternalRabbitPort = InternalRabbitPort;

            // Default ports count up from 15000 in RTP/RTCP pairs: display A uses 15000/15001,
            // display B uses 15002/15003, and line-out audio uses 15004/15005, so each default
            // RTCP port is its RTP port plus one.
            RtpPortA = 15000;
            RtcpPortA = 15001;
            RtpPortB = 15002;
            RtcpPortB = 15003;
            RtpAudio = 15004;
            RtcpAudio = 15005;

            // Each external port starts equal to its internal one, so an unchanged instance maps
            // every port to itself.
            ExternalRtpPortA = 15000;
            ExternalRtcpPortA = 15001;
            ExternalRtpPortB = 15002;
            ExternalRtcpPortB = 15003;
            ExternalRtpAudio = 15004;
            ExternalRtcpAudio = 15005;

            // RTSP defaults to port 554 on both sides.
            RtspPort = 554;
            ExternalRtspPort = 554;
        }

        /// <summary>
        /// Checks every property that Equals checks and returns true at the first one that differs.
        /// The two addresses are compared by calling Equals on this instance's strings, so this
        /// instance's addresses must be non-null, as must source itself. A null address in source
        /// simply counts as a change.
        /// </summary>
        public bool HasChanges(NATInfo source)
        {
            if (IsEnabled != source.IsEnabled)
                return true;
            if (!ExternalIP.Equals(source.ExternalIP))
                return true;
            if (ExternalRabbitPort != source.ExternalRabbitPort)
                return true;
            if (!InternalIPAddress.Equals(source.InternalIPAddress))
                return true;
            if (InternalRabbitPort != source.InternalRabbitPort)
                return true;
            if (RtpPortA != source.RtpPortA)
                return true;
            if (RtpPortB != source.RtpPortB)
                return true;
            if (RtcpPortA != source.RtcpPortA)
                return true;
            if (RtcpPortB != source.RtcpPortB)
                return true;
            if (RtcpAudio != source.RtcpAudio)
                return true;
            if (RtpAudio != source.RtpAudio)
                return true;            
            if (RtspPort  != source.RtspPort )
                return true; 

            if (ExternalRtcpAudio != source.ExternalRtcpAudio)
                return true;
            if (ExternalRtcpPortA != source.ExternalRtcpPortA)
                return true;
            if (ExternalRtcpPortB != source.ExternalRtcpPortB)
                return true;
            if (ExternalRtpAudio != source.ExternalRtpAudio)
                return true;
            if (ExternalRtpPortA != source.ExternalRtpPortA)
                return true;
            if (ExternalRtpPortB != source.ExternalRtpPortB)
                return true;
            if (ExternalRtspPort != source.ExternalRtspPort)
                return true;


            return false;
        }

        /// <summary>
        /// Delegates to the ReportAllPropertiesSingleLine extension method, which puts the
        /// properties on a single line.
        /// </summary>
        public override string ToString()
        {
            return this.ReportAllPropertiesSingleLine(); ;

        }

        /// <summary>
        /// Copies all nineteen properties into a new instance, so setting a property on either one
        /// afterwards leaves the other unchanged.
        /// </summary>
        public NATInfo Copy()
        {
            var i = new NATInfo
            {
                IsEnabled = this.IsEnabled,
                InternalIPAddress = this.InternalIPAddress,
                InternalRabbitPort = this.InternalRabbitPort,
                ExternalIP = this.ExternalIP,
                ExternalRabbitPort = this.ExternalRabbitPort,

                ExternalRtcpAudio = this.ExternalRtcpAudio,
                ExternalRtcpPortA = this.ExternalRtcpPortA,
                ExternalRtcpPortB = this.ExternalRtcpPortB,
                ExternalRtpAudio = this.ExternalRtpAudio,
                ExternalRtpPortA = this.ExternalRtpPortA,
                ExternalRtpPortB = this.ExternalRtpPortB,
                ExternalRtspPort = this.ExternalRtspPort,

                RtcpAudio = this.RtcpAudio,
                RtcpPortA = this.RtcpPortA,
                RtcpPortB = this.RtcpPortB,
                RtpAudio = this.RtpAudio,
                RtpPortA = this.RtpPortA,
                RtpPortB = this.RtpPortB,
                RtspPort = this.RtspPort,
            };

            return i;
        }

        /// <summary>
        /// Starts from the defaults and sets only one side from the remote site, both times taking
        /// the port from the site's ExternalPort. An external site fills ExternalIP and
        /// ExternalRabbitPort, and any other site fills InternalIPAddress and InternalRabbitPort.
        /// For example, an internal site with ExternalPort 5671 gives InternalRabbitPort 5671,
        /// while ExternalIP stays empty and ExternalRabbitPort stays at Config.MessagePortSecure. A
        /// null site, or one with no address, returns plain defaults.
        /// </summary>
        public static NATInfo FromRemoteSite(Fix.RemoteSite.RemoteSite source)
        {
            var i = new NATInfo();
            if (source != null && source.IPAddress != null)
            {
                if (source.IsExternal)
                {
                    i.ExternalIP = source.IPAddress.ToString();
                    i.ExternalRabbitPort = source.ExternalPort;
                }
                else
                {
                    i.InternalIPAddress = source.IPAddress.ToString();
                    i.InternalRabbitPort = source.ExternalPort;
                }
            }
            return i;
        }

        #region Equality

        /// <summary>
        /// Compares the same nineteen properties as HasChanges but uses the static string.Equals,
        /// so null addresses compare without throwing. Any object that is not a NATInfo, including
        /// null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var info = obj as NATInfo;
            if (info == null)
                return false;

            return
                IsEnabled.Equals(info.IsEnabled)
                && string.Equals(InternalIPAddress, info.InternalIPAddress)
                && InternalRabbitPort == info.InternalRabbitPort
                && string.Equals(ExternalIP, info.ExternalIP)
                && ExternalRabbitPort == info.ExternalRabbitPort
                && RtpPortA == info.RtpPortA
                && RtcpPortA == info.RtcpPortA
                && ExternalRtpPortA == info.ExternalRtpPortA
                && ExternalRtcpPortA ==info.ExternalRtcpPortA
                && RtpPortB == info.RtpPortB
                && RtcpPortB == info.RtcpPortB
                && ExternalRtpPortB == info.ExternalRtpPortB
                && ExternalRtcpPortB == info.ExternalRtcpPortB
                && RtpAudio == info.RtpAudio
                && RtcpAudio == info.RtcpAudio
                && ExternalRtpAudio == info.ExternalRtpAudio
                && ExternalRtcpAudio ==info.ExternalRtcpAudio
                && RtspPort == info.RtspPort
                && ExternalRtspPort == info.ExternalRtspPort;
        }

        /// <summary>
        /// Folds every property that Equals compares into the hash by repeatedly multiplying by 397
        /// and XOR-ing, so equal instances hash alike, and a null string contributes 0. The
        /// multiplications rely on unchecked overflow, which is the C# default.
        /// </summary>
        public override int GetHashCode()
        {
            return
                (((((((((((((((((IsEnabled.GetHashCode()*397 ^
                                  (InternalIPAddress != null ? InternalIPAddress.GetHashCode() : 0))*397 ^
                                 InternalRabbitPort)*397 ^
                                (ExternalIP != null ? ExternalIP.GetHashCode() : 0))*397 ^
                               ExternalRabbitPort)*397 ^
                              RtpPortA)*397 ^
                             RtcpPortA)*397 ^
                            ExternalRtpPortA)*397 ^
                           ExternalRtcpPortA)*397 ^
                          RtpPortB)*397 ^
                         RtcpPortB)*397 ^
                        ExternalRtpPortB)*397 ^
                       ExternalRtcpPortB)*397 ^
                      RtpAudio)*397 ^
                     RtcpAudio)*397 ^
                    ExternalRtpAudio)*397 ^
                   ExternalRtcpAudio)*397 ^
                  RtspPort)*397 ^
                 ExternalRtspPort;
        }

        #endregion
    }
}
