/*
 * Serves RTSP for a set of encoded audio and video sources keyed by source index. It answers
 * requests that the RtspServer base class raises as events by filling in the response object each
 * event carries. Startup subscribes the request and session-timeout handlers before the base
 * starts, and Shutdown removes them before the base stops. SETUP registers unicast receivers per
 * session and PLAY starts playback. TEARDOWN or a timeout removes a session's receivers and stops
 * the source once its session list in the base class is empty. Started and Stopped changes are
 * reported through EncodeOperationStatusEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Net;
using System.Net.Sockets;

using ValreTro.Net.Rtsp;
using ValreTro.Net.Rtsp.Request;
using ValreTro.Net.Rtsp.Response;
using ValreTro.Net.Sdp;

using ValreTro.Net;
using ValreTro.CppDiagnostics.LanviRia;
using ValreTro.Encode;
using ValreTro.Common;
using ValreTro.Roles.Encoder.EventArguments;

using FENVAVEL.Logging;


namespace ValreTro.Roles.Encoder
{
    public class RtspEncodeServer : RtspServer
    {
        static readonly FENVAVEL.Logging.TraceQueue Log = new FENVAVEL.Logging.TraceQueue(typeof(RtspEncodeServer));

        /// <summary>
        /// Maps each source index to its resource; every read and write of it takes _sourceLock.
        /// </summary>
        readonly Dictionary<int, IAVResource> _sourceList = new Dictionary<int, IAVResource>();
        readonly object _sourceLock = new object();

        public event EncodeOperationStatusEventHandler EncodeOperationStatusEvent;
        /// <summary>
        /// Handlers receive this server as sender; with no subscribers, nothing is raised.
        /// </summary>
        void OnEncodeOperationStatus(int sourceID, UbiEncodeOperationStatus operationStatus)
        {
            if (EncodeOperationStatusEvent != null)
                EncodeOperationStatusEvent(
                    this,
                    new EncodeOperationStatusEventArgs
                    {
                        SourceID = sourceID,
                        OperationStatus = operationStatus
                    });
        }

        /// <summary>
        /// Handlers are attached before the base starts, so requests reach them from the outset.
        /// Calling Startup twice without Shutdown attaches each handler twice.
        /// </summary>
        public override bool Startup(int port)
        {
            ReceivedRtspRequest += RtspServer_ReceivedRtspRequest;
            SessionTimedOut += RtspServer_SessionTimedOut;

            return base.Startup(port);
        }

        public override void Shutdown()
        {
            ReceivedRtspRequest -= RtspServer_ReceivedRtspRequest;
            SessionTimedOut -= RtspServer_SessionTimedOut;

            base.Shutdown();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the index is already registered, so a source
        /// must be removed before its index is reused. Started is reported as soon as the source is
        /// registered, before any client has played it.
        /// </summary>
        public bool AddSource(int sourceIndex, IAVResource avResource, 
            RtpEncodingSettings rtpEncodeSettings, AudioInputDeviceName audioInputDeviceName,
            ValreTro.CppDiagnostics.LanviRia.TraceQueue traceQueueCpp)
        {
            lock (_sourceLock)
            {
                _sourceList.Add(sourceIndex, avResource);
            }
            Log.Debug("Adding Source. Index {0}. Info: {1}", sourceIndex, avResource.ReportAllPropertiesSingleLine());

            OnEncodeOperationStatus(sourceIndex, UbiEncodeOperationStatus.Started);

            return true;
        }

        /// <summary>
        /// The resource is shut down while the lock is held, then dropped from the map. An unknown
        /// index is ignored, and the method still returns true.
        /// </summary>
        public bool RemoveSource(int sourceIndex)
        {
            Log.Debug("Removing source index {0}", sourceIndex);
            lock (_sourceLock)
            {
                if (_sourceList.ContainsKey(sourceIndex))
                {
                    IAVResource source = _sourceList[sourceIndex];
                    if (source != null)
                    {
                        source.Shutdown();
                    }
                    _sourceList.Remove(sourceIndex);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null for an unknown index after logging every registered source. The lock covers
        /// only the lookup, so callers use the returned resource outside it.
        /// </summary>
        IAVResource GetSource(int sourceIndex)
        {
            IAVResource source;
            
            lock (_sourceLock)
            {
                if (!_sourceList.ContainsKey(sourceIndex))
                {
                    Log.Debug("Attempted to get an invalid sourceIndex: {0}. Current Sources:\r\n{1}", sourceIndex, string.Join("\r\n", _sourceList.Select(kvp => kvp.Value.ReportAllPropertiesSingleLine())));
                    return null;
                }
                else
                {
                    source = _sourceList[sourceIndex];
                }
            }
            return source;
        }

        /// <summary>
        /// Fills e.Response in place and returns. An unknown index gets 400 with sequence ID -1,
        /// and actions that no case handles leave the response as supplied.
        /// </summary>
        private void RtspServer_ReceivedRtspRequest(object sender, ReceivedRtspRequestEventArgs e)
        {
            var source = GetSource(e.SourceIndex);
            if(source == null)
            {
                Log.Warn("RTSP Request Received for an invalid source index: {0}", e.SourceIndex);
                e.Response.ResponseCode = 400;
                e.Response.SequenceID = -1;
                return;
            }
            switch (e.Request.Action)
            {
                case RtspAction.Setup:
                    {
                        RtspSetupResponse response = e.Response as RtspSetupResponse;
                        if (response != null)
                        {
                            RtspSetupRequest request = (RtspSetupRequest)e.Request;

                            // Video is checked first, so a request with both VideoOn and AudioOn
                            // is set up as video only. With neither flag set, no response code is
                            // assigned here.
                            if (e.VideoOn)
                            {
                                response.ResponseCode = 200;
                                response.Timeout = SessionTimeout;
                                // Unicast sends to the requesting client's address on the ports it
                                // asked for. Multicast sends to the source's group, with RTCP one
                                // port above RTP; for example, group port 5004 gives RTCP 5005.
                                response.CommunicationType = e.Unicast ? CommunicationType.Unicast : CommunicationType.Multicast;
                                response.Destination = e.Unicast ? e.Request.RemoteEndPoint.Address.ToString() : source.VideoMulticastEndPointAddress.ToString();
                                response.RtpPort = e.Unicast ? request.RtpPort : source.VideoMulticastEndPointPort;
                                response.RtcpPort = e.Unicast ? request.RtcpPort : source.VideoMulticastEndPointPort + 1;
                                response.TransportProtocol = source.VideoSetupTransportProtocol;
                                if (e.Unicast)
                                {
                                    response.IsUnicast = true;
                                    //Unicast RTP and RTCP Endpoints might be meaningless in TCP where they are implicitly represented as the session which triggered it.
                                    source.AddVideoUnicastReceiverForSession(response.SessionId, new IPEndPoint(e.Request.RemoteEndPoint.Address, response.RtpPort), new IPEndPoint(e.Request.RemoteEndPoint.Address, response.RtcpPort), request.LowerTransport);
                                }
                            }
                            else if (e.AudioOn)
                            {
                                response.ResponseCode = 200;
                                response.Timeout = SessionTimeout;
                                response.CommunicationType = e.Unicast ? CommunicationType.Unicast : CommunicationType.Multicast;
                                response.Destination = e.Unicast ? e.Request.RemoteEndPoint.Address.ToString() : source.AudioMulticastEndPointAddress.ToString();
                                response.RtpPort = e.Unicast ? request.RtpPort : source.AudioMulticastEndPointPort;
                                response.RtcpPort = e.Unicast ? request.RtcpPort : source.AudioMulticastEndPointPort + 1;
                                response.TransportProtocol = source.AudioSetupTransportProtocol;
                                if (e.Unicast)
                                {
                                    response.IsUnicast = true;
                                    //Unicast RTP and RTCP Endpoints might be meaningless in TCP where they are implicitly represented as the session which triggered it.
                                    source.AddAudioUnicastReceiverForSession(response.SessionId, new IPEndPoint(e.Request.RemoteEndPoint.Address, response.RtpPort), new IPEndPoint(e.Request.RemoteEndPoint.Address, response.RtcpPort), request.LowerTransport);
                                }
                            }
                            // Logs the client address paired with the response ports, even for
                            // multicast, where the destination is the group address.
                            Log.Debug("Processed SETUP. RTP: {0} RTCP: {1} Response: {2}", new IPEndPoint(e.Request.RemoteEndPoint.Address, response.RtpPort), new IPEndPoint(e.Request.RemoteEndPoint.Address, response.RtcpPort), response);
                        }
                    }
                    break;

                case RtspAction.Play:
                    {
                        RtspPlayResponse response = e.Response as RtspPlayResponse;
                        if (response != null)
                        {
                            RtspPlayRequest request = (RtspPlayRequest)e.Request;

                            // Started is reported only when the source says playback started for
                            // this session, but the client gets 200 either way.
                            if (source.StartPlaybackForSession(response.SessionId, e.VideoOn, e.AudioOn))
                            {
                                OnEncodeOperationStatus(e.SourceIndex, UbiEncodeOperationStatus.Started);
                            }
                            response.ResponseCode = 200;
                        }
                    }
                    break;

                case RtspAction.Pause:
                    //Not Supported

                    break;
                case RtspAction.Teardown:
                    {
                        RtspTeardownResponse response = e.Response as RtspTeardownResponse;
                        RtspTeardownRequest request = (RtspTeardownRequest)e.Request;
                        if (response != null)
                        {
                            bool bStoppedAllSessions = false;
                            // Indexes the base class's session table directly, so an entry for
                            // this source must exist when TEARDOWN arrives. The entry is removed
                            // only when its list is empty, while the session's unicast receivers
                            // are removed in every case.
                            lock (rtspSessionsLock)
                            {
                                if (RtspSessions[e.SourceIndex].Count == 0)
                                {
                                    bStoppedAllSessions = true;
                                    RtspSessions.Remove(e.SourceIndex);
                                }
                            }

                            //If this is the last rtsp session, Stop.
                            if (bStoppedAllSessions)
                            {
                                source.StopPlaybackForAllSessions();
                                OnEncodeOperationStatus(e.SourceIndex, UbiEncodeOperationStatus.Stopped);
                            }
                            //For TCP Unicast do not remove the RTP and RTCP TCP Channels. These are property of the Session. Server doesnt really have the privilage to remove them.
                            source.RemoveUnicastReceiverForSession(request.SessionId);
                            response.ResponseCode = 200;
                        }
                    }
                    break;

                case RtspAction.Describe:
                    {
                        RtspDescribeResponse response = e.Response as RtspDescribeResponse;
                        if (response != null)
                        {
                            response.ResponseCode = 200;

                            // The origin address is the first IPv4 address the host name resolves
                            // to. The host must have one, since ToString is called on the
                            // FirstOrDefault result.
                            var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork).ToString();
                            response.ContentBase = e.Uri;
                            response.Content.SessionDescription = new SessionDescription
                                    {
                                        SessionName = e.Unicast ? "Ubi Unicast" : "Ubi Multicast",
                                        AddressType = AddressType.IPv4,
                                        ConnectionAddress = e.Unicast ? "0.0.0.0" : source.VideoMulticastEndPointAddress.ToString(),
                                        ConnectionAddressType = AddressType.IPv4,
                                        OriginAddress = ip
                                    };

                            // Video is always described as payload type 96 carrying H264 with a
                            // 90000 clock. The control URL encodes audio, video and unicast flags
                            // as query values; for example, VideoOn with unicast gives the content
                            // base followed by ?A=0&V=1&U=1.
                            var vmd = new MediaDescription
                            {
                                MediaType = MediaType.Video,
                                MediaPort = e.Unicast ? 0 : source.VideoMulticastEndPointPort,
                                MediaFormatDescription = "96",
                                Attributes = new Dictionary<string, string>
                                {
                                    { "control", string.Format("{0}?A=0&V={1}&U={2}", response.ContentBase, e.VideoOn ? "1" : "0", e.Unicast ? "1" : "0") },
                                    { "rtpmap", "96 H264/90000" },
                                    { "fmtp", "96 packetization-mode=1; profile-level-id=420029; sprop-parameter-sets=" + source.VideoSpsPps }
                                }
                            };
                            vmd.TransportProtocol = source.VideoTransportProtocol;
                            var vsdp = source.VideoSdp;
                            if (!String.IsNullOrEmpty(vsdp))
                            {
                                // A crypto attribute is added only when the source has non-empty
                                // video SDP text.
                                vmd.Attributes.Add("crypto", vsdp);
                            }
                            response.Content.MediaDescriptions.Add(vmd);

                            if (source.AudioMediaDescription != null)
                            {
                                // Builds a new description and copies the attributes into a fresh
                                // dictionary, so adding control and crypto below leaves the
                                // source's own description unchanged.
                                var amd = new MediaDescription
                                {
                                    MediaType = source.AudioMediaDescription.MediaType,
                                    MediaPort = source.AudioMediaDescription.MediaPort,
                                    TransportProtocol = source.AudioMediaDescription.TransportProtocol,
                                    MediaFormatDescription = source.AudioMediaDescription.MediaFormatDescription,
                                    Attributes = new Dictionary<string, string>()
                                };
                                foreach (var kvp in source.AudioMediaDescription.Attributes)
                                {
                                    amd.Attributes.Add(kvp.Key, kvp.Value);
                                }
                                // Dictionary.Add throws if the copied attributes already hold a
                                // control key. The audio control URL always carries A=1&V=0.
                                amd.Attributes.Add("control", string.Format("{0}?A=1&V=0&U={1}", response.ContentBase, e.Unicast ? "1" : "0"));
                                // Replaces the transport protocol copied from the audio
                                // description with the source's AudioTransportProtocol.
                                amd.TransportProtocol = source.AudioTransportProtocol;
                                var asdp = source.AudioSdp;
                                if (!String.IsNullOrEmpty(asdp))
                                {
                                    // A crypto attribute already present in the source's audio
                                    // description takes precedence over AudioSdp.
                                    if(!amd.Attributes.ContainsKey("crypto")) amd.Attributes.Add("crypto", asdp);
                                }
                                response.Content.MediaDescriptions.Add(amd);
                            }
                            else
                            {
                                // Without an audio description, the SDP carries video only.
                                Log.Warn("audioSdp is null for {0}", response.ContentBase);
                            }
                        }
                    }
                    break;

                case RtspAction.Options:
                    {
                        RtspOptionsResponse response = e.Response as RtspOptionsResponse;
                        if (response != null)
                        {
                            response.ResponseCode = 200;

                            // PAUSE is left out of the advertised list, while SET_PARAMETER and
                            // GET_PARAMETER are included.
                            response.Actions = new List<RtspAction>
                                {
                                    RtspAction.Options,
                                    RtspAction.Setup,
                                    RtspAction.Describe,
                                    RtspAction.Play,
                                    RtspAction.Teardown,
                                    RtspAction.SetParameter,
                                    RtspAction.GetParameter
                                };
                        }
                    }
                    break;

                case RtspAction.SetParameter:
                    //Not Supported

                    break;

                case RtspAction.GetParameter:
                    //Not Supported

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The source is fetched first, so _sourceLock is released before rtspSessionsLock is
        /// taken. ContainsKey guards the table lookup here, so a missing entry is skipped.
        /// </summary>
        private void RtspServer_SessionTimedOut(object sender, SessionDiedEventArgs e)
        {
            bool bStoppedAllSessions = false;
            var source = GetSource(e.SourceIndex);
            lock (rtspSessionsLock)
            {
                if (RtspSessions.ContainsKey(e.SourceIndex) && RtspSessions[e.SourceIndex].Count == 0)
                {
                    bStoppedAllSessions = true;
                    RtspSessions.Remove(e.SourceIndex);
                }
            }

            // With an unknown source, the table entry may still have been removed above, but no
            // receivers are dropped and no status is raised. The timed-out session's receivers are
            // removed even when other sessions remain.
            if (source != null)
            {
                Log.Debug("Session with id: {0} timed out", e.SessionId);
                source.RemoveUnicastReceiverForSession(e.SessionId);


                //If this is the last rtsp session, Stop.
                if (bStoppedAllSessions)
                {
                    Log.Debug("Stopping playback for all Sessions");
                    source.StopPlaybackForAllSessions();
                    OnEncodeOperationStatus(e.SourceIndex, UbiEncodeOperationStatus.Stopped);
                }
            }
            
        }
    }
}
