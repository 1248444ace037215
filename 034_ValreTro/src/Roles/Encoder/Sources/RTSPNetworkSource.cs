/*
 * Pulls one RTSP track, either H.264 video or audio, from a network source over UDP multicast and
 * re-raises its RTP and RTCP packets to subscribers. Startup runs the RTSP handshake (OPTIONS,
 * DESCRIBE, track parsing, SETUP) and creates the two multicast endpoints. StartPlayback must
 * follow: it sends PLAY, starts the endpoints on the ports the client negotiated and arms a
 * one-shot keep-alive timer. Each timer tick sends OPTIONS and, when no RTP packet has arrived for
 * over 30 seconds, repeats the handshake and PLAY before re-arming itself. Shutdown stops the
 * endpoints and releases the client, timer and cached track data, and every failing handshake step
 * calls it.
 */
using System;
using System.Net;
using System.Threading;

using FENVAVEL.Logging;
using FENVAVEL.Inputs.NetworkProjector.Ixrinix;
using ValreTro.Net;
using ValreTro.Net.Rtsp;
using ValreTro.Net.Rtp;
using ValreTro.Net.Sdp;

namespace ValreTro.Roles.Encoder.Sources
{
    /// <summary>
    /// Encapsulates RTSP clinet interface to ingest network data
    /// </summary>
    public class RTSPNetworkSource : INetworkSource
    {
        /// <summary>
        /// Connection settings are fixed at construction. The endpoint's address is also the
        /// address handed to the RTP and RTCP listeners in StartPlayback.
        /// </summary>
        private IPEndPoint sourceEndPoint;
        private string sourceURL;
        private string sourceUserID;
        private string sourcePassword;
        private TrackType sourceTrackType;

        private RtspClient rtspClient;
        /// <summary>
        /// Track data is filled by InitializeTrackInformation and cleared by ShutdownRtspClient. It
        /// is valid only between a successful handshake and the next shutdown or restart.
        /// </summary>
        private string sourceVideoSpsPps;
        private MediaDescription sourceMediaDescription;
        private RtpPacketMediaFormatParameters sourceAudioRtpPacketMediaFormatParameters;
        /// <summary>
        /// Track-specific URL chosen during the handshake. It is used for SETUP, for PLAY and when
        /// the RTSP client is shut down.
        /// </summary>
        private string setupURL;
        private MulticastEndpoint rtpEndpoint;
        private MulticastEndpoint rtcpEndpoint;

        /// <summary>
        /// Delay before each keep-alive tick. The timer fires once and is re-armed at the end of
        /// each tick, so the next tick is scheduled only after the current one has finished.
        /// </summary>
        private int keepAliveIntervalInSeconds = 55;
        private System.Threading.Timer rtspClientKeepAlive;
        /// <summary>
        /// Refreshed by every RTP packet and reset when playback starts. Each keep-alive tick
        /// compares it with the current UTC time to detect a stalled stream.
        /// </summary>
        private DateTime lastRtpPacketArrivalTime;

        public event EventHandler<DataReceivedEventArgs> RtpDataReceivedEvent;
        public event EventHandler<DataReceivedEventArgs> RtcpDataReceivedEvent;

        /// <summary>
        /// Gets and sets the source endpoint
        /// </summary>
        public IPEndPoint SourceEndPoint
        {
            get { return sourceEndPoint; }
        }
        /// <summary>
        /// Gets source the URL
        /// </summary>
        public string SourceUrl
        {
            get { return sourceURL; }
        }
        /// <summary>
        /// Gets source User ID
        /// </summary>
        public string SourceUserId
        {
            get { return sourceUserID; }
        }
        /// <summary>
        /// Gets source Password
        /// </summary>
        public string SourcePassword
        {
            get { return sourcePassword; }
        }
        /// <summary>
        /// Gets source control protocol
        /// </summary>
        public ControlProtocol SourceControlProtocol
        {
            // Fixed value: this source only speaks RTSP.
            get { return ControlProtocol.RTSP; }
        }
        /// <summary>
        /// Gets source track type
        /// </summary>
        public TrackType SourceTrackType
        {
            get { return sourceTrackType; }
        }

        /// <summary>
        /// Gets source video track SPS PPS data
        /// </summary>
        public string SourceVideoSpsPps
        {
            get { return sourceVideoSpsPps; }
        }
        /// <summary>
        /// Gets source media description
        /// </summary>
        public MediaDescription SourceMediaDescription
        {
            get { return sourceMediaDescription; }
        }

        /// <summary>
        /// Gets true if data ingest is running, false if stopped
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
        }
        /// <summary>
        /// Gets the transport protocol
        /// </summary>
        public TransportProtocol TransportProtocol
        {
            // Always UDP, matching the CommunicationType set on the RTSP client.
            get { return TransportProtocol.UDP; }
        }
        /// <summary>
        /// Gets the Setup transport 
        /// </summary>
        public SetupTransport SetupTransport
        {
            // Always multicast, matching the MulticastEndpoint listeners created in Startup.
            get { return SetupTransport.Multicast; }
        }

        private bool isRunning;


        /// <summary>
        /// Encapsulates RTSP clinet interface to ingest network data
        /// </summary>
        /// <param name="sourceEndPoint"></param>
        /// <param name="sourceURL"></param>
        /// <param name="sourceUserID"></param>
        /// <param name="sourcePassword"></param>
        /// <param name="sourceTrackType"></param>
        public RTSPNetworkSource(IPEndPoint sourceEndPoint, string sourceURL, string sourceUserID, string sourcePassword, TrackType sourceTrackType)
        {
            this.sourceEndPoint = sourceEndPoint;
            this.sourceURL = sourceURL;
            this.sourceUserID = sourceUserID;
            this.sourcePassword = sourcePassword;
            this.sourceTrackType = sourceTrackType;

            // Track data starts empty and is filled only by a successful handshake.
            this.sourceVideoSpsPps = string.Empty;
            this.sourceMediaDescription = null;
        }

        /// <summary>
        /// Startup RTSP client
        /// </summary>
        /// <returns>true on success, false otherwise</returns>
        public bool Startup()
        {
            // First shutdown
            Shutdown();

            // Set the running state
            this.isRunning = true;

            // isRunning is raised before the handshake. If the handshake fails, it has already
            // called Shutdown, which clears the flag again before false comes back here.
            try
            {
                // Start the RTSP Client. This also gets track informations and
                // gets the setup url which will be used by later playback operations
                if (StartupRtspClient() == false)
                    return false;

                // Create the RTP endpoint
                this.rtpEndpoint = new MulticastEndpoint();
                // The endpoints are only created here, not started. StartPlayback starts them once
                // the RTSP client knows the RTP and RTCP ports.
                this.rtpEndpoint.DataReceivedEvent += new EventHandler<DataReceivedEventArgs>(OnSourceRtpDataReceivedEvent);


                // Create the RTCP endpoint
                this.rtcpEndpoint = new MulticastEndpoint();
                this.rtcpEndpoint.DataReceivedEvent += new EventHandler<DataReceivedEventArgs>(OnSourceRtcpDataReceivedEvent);
            }
            catch (Exception e)
            {
                // An exception here is logged rather than returned. If it leaves the client or an
                // endpoint missing, StartPlayback's null checks then refuse to play.
                TraceQueue.TraceOld(e);
            }

            return true;
        }

        /// <summary>
        /// Shutdown the network source
        /// </summary>
        public void Shutdown()
        {
            // Clearing isRunning first makes any keep-alive tick that starts afterwards return
            // without doing work.
            this.isRunning = false;

            if (this.rtpEndpoint != null)
            {
                // Removing a newly built delegate works because delegates compare equal when they
                // name the same method on the same instance.
                this.rtpEndpoint.DataReceivedEvent -= new EventHandler<DataReceivedEventArgs>(OnSourceRtpDataReceivedEvent);
                try
                {
                    // Errors from stopping an endpoint are logged and ignored, so the other
                    // endpoint and the RTSP client are still released.
                    this.rtpEndpoint.Shutdown();
                }
                catch (Exception e)
                {
                    TraceQueue.TraceOld(e);
                }
                this.rtpEndpoint = null;
            }

            if (this.rtcpEndpoint != null)
            {
                this.rtcpEndpoint.DataReceivedEvent -= new EventHandler<DataReceivedEventArgs>(OnSourceRtcpDataReceivedEvent);
                try
                {
                    this.rtcpEndpoint.Shutdown();
                }
                catch (Exception e)
                {
                    TraceQueue.TraceOld(e);
                }
                this.rtcpEndpoint = null;
            }

            // No more rtsp needed
            ShutdownRtspClient();
        }

        /// <summary>
        /// Start a playback RTSP session. This method is same as the SendRtspPlayRequest.
        /// </summary>
        /// <returns>true on success, false otherwise</returns>
        public bool StartPlayback()
        {
            // Requires a completed Startup: the client and both endpoints must exist. Otherwise
            // false is returned without sending anything.
            if (this.rtspClient == null)
                return false;

            if (this.rtpEndpoint == null)
                return false;

            if (this.rtcpEndpoint == null)
                return false;

            // Send PLAY
            int statusCode = this.rtspClient.SendRtspPlayRequest(setupURL);
            // -1 is the failure value checked here. The source is then shut down, so Startup must
            // run again before another PLAY.
            if (statusCode == -1)
            {
                TraceQueue.TraceOld(this, TracingLevel.LOW, "PLAY failed for {0}", this.setupURL);
                Shutdown();
                return false;
            }

            bool startFailed = false;

            // Start the listeners
            if (this.rtpEndpoint.IsRunning == false)
            {
                try
                {
                    // Listens on the source address, using the RTP port held by the RTSP client
                    // after SETUP.
                    this.rtpEndpoint.Startup(this.sourceEndPoint.Address, this.rtspClient.RtpPort, true);
                }
                catch (Exception e)
                {
                    TraceQueue.TraceOld(e);
                    // Shutdown inside this catch nulls rtcpEndpoint, which is why the next block
                    // checks it for null again. The later startFailed branch calls Shutdown once
                    // more, finding nothing left to release.
                    Shutdown();
                    startFailed = true;
                }
            }

            if (this.rtcpEndpoint != null && this.rtcpEndpoint.IsRunning == false)
            {
                try
                {
                    this.rtcpEndpoint.Startup(this.sourceEndPoint.Address, this.rtspClient.RtcpPort, true);
                }
                catch (Exception e)
                {
                    TraceQueue.TraceOld(e);
                    Shutdown();
                    startFailed = true;
                }
            }

            if (startFailed)
            {
                TraceQueue.TraceOld(this, TracingLevel.LOW, "PLAY failed for {0}", this.setupURL);
                Shutdown();
                return false;
            }

            // Set last packet arrival time to now time.
            this.lastRtpPacketArrivalTime = DateTime.UtcNow;

            // Send a keep alive OPTIONS request in a loop
            rtspClientKeepAlive = new System.Threading.Timer(new TimerCallback(OnRtspClientKeepAlive));
            // A period of zero makes the timer fire only once, and OnRtspClientKeepAlive re-arms
            // it after each tick. With the default 55 seconds, the first keep-alive OPTIONS goes
            // out 55 seconds after PLAY.
            rtspClientKeepAlive.Change(new TimeSpan(0, 0, 0, this.keepAliveIntervalInSeconds), new TimeSpan(0, 0, 0, 0));

            return true;
        }

        /// <summary>
        /// Runs the handshake steps in order: OPTIONS, DESCRIBE, track parsing, SETUP. Any failing
        /// step logs, calls Shutdown and returns false. Credentials are copied to the client only
        /// when they are non-empty.
        /// </summary>
        private bool StartupRtspClient()
        {
            // Create rtsp client class
            this.rtspClient = new RtspClient();
            if (string.IsNullOrEmpty(this.sourceUserID) == false)
                this.rtspClient.UserName = this.sourceUserID;
            if (string.IsNullOrEmpty(this.sourcePassword) == false)
                this.rtspClient.Password = this.sourcePassword;

            // Use UDP as the communication type
            rtspClient.CommunicationType = CommunicationType.UDP;

            // RTSP startup issue the OPTIONS request after establishing TCP connection
            if (rtspClient.Startup(this.sourceEndPoint, this.sourceURL) == false)
            {
                Shutdown();
                return false;
            }

            // Only -1 is treated as failure. Any other status code, including RTSP error codes,
            // lets the handshake continue.
            int statusCode = rtspClient.SendRtspOptionsRequest();
            if (statusCode == -1)
            {
                TraceQueue.TraceOld(this, TracingLevel.LOW, "OPTIONS failed for {0}:{1}/{2} {3}", this.sourceEndPoint.Address, this.sourceEndPoint.Port, this.sourceURL, this.sourceTrackType);
                Shutdown();
                return false;
            }

            statusCode = rtspClient.SendRtspDescribeRequest();
            if (statusCode == -1)
            {
                TraceQueue.TraceOld(this, TracingLevel.LOW, "DESCRIBE failed for {0}:{1}/{2} {3}", this.sourceEndPoint.Address, this.sourceEndPoint.Port, this.sourceURL, this.sourceTrackType);
                Shutdown();
                return false;
            }

            // Parses the track selected by sourceTrackType. A track type other than Video or Audio
            // fails at this step.
            if (InitializeTrackInformation() == false)
            {
                TraceQueue.TraceOld(this, TracingLevel.LOW, "InitializeTrackInformation failed for {0}:{1}/{2} track type {3}", this.sourceEndPoint.Address, this.sourceEndPoint.Port, this.sourceURL, this.sourceTrackType);
                Shutdown();
                return false;
            }

            // Empty when the requested kind of track is not present, which ends the handshake with
            // false.
            setupURL = GetSetupURL();

            if (string.IsNullOrEmpty(setupURL))
            {
                TraceQueue.TraceOld(this, TracingLevel.LOW, "Unable to get SETUP url for {0}:{1}/{2} track type {3}", this.sourceEndPoint.Address, this.sourceEndPoint.Port, this.sourceURL, this.sourceTrackType);
                Shutdown();
                return false;
            }

            statusCode = rtspClient.SendRtspSetupRequest(setupURL);
            if (statusCode == -1)
            {
                TraceQueue.TraceOld(this, TracingLevel.LOW, "SETUP failed for {0}", setupURL);
                Shutdown();
                return false;
            }

            return true;
        }

        private void ShutdownRtspClient()
        {
            if (rtspClientKeepAlive != null)
            {
                // The field is nulled before the timer is stopped and disposed. A tick that reads
                // the field afterwards finds null, so it neither works nor re-arms a disposed
                // timer.
                System.Threading.Timer rtspClientKeepAlive = this.rtspClientKeepAlive;
                this.rtspClientKeepAlive = null;

                // -1 for both values is Timeout.Infinite, which stops the timer before it is
                // disposed.
                rtspClientKeepAlive.Change(-1, -1);
                rtspClientKeepAlive.Dispose();
            }

            if (rtspClient != null)
            {
                try
                {
                    // The URL used for SETUP is handed to the client's Shutdown. Errors are
                    // logged, and the client reference is dropped either way.
                    rtspClient.Shutdown(setupURL);
                }
                catch (Exception e)
                {
                    TraceQueue.TraceOld(e);
                }
                rtspClient = null;
            }

            // Cached track data is cleared so that a later handshake starts empty and no stale
            // SPS/PPS or media description is reported.
            this.sourceVideoSpsPps = string.Empty;
            this.sourceMediaDescription = null;
            this.sourceAudioRtpPacketMediaFormatParameters = null;
        }

        private bool InitializeTrackInformation()
        {
            // Only Video and Audio are handled; any other value falls through to false.
            switch (this.sourceTrackType)
            {
                case TrackType.Video:
                    return InitializeVideoTrackInformation();
                case TrackType.Audio:
                    return InitializeAudioTrackInformation();
            }

            return false;
        }
        private bool InitializeVideoTrackInformation()
        {
            if (rtspClient.HasH264VideoStream() == false)
                return false;

            byte[] sourceSPS = null;
            byte[] sourcePPS = null;
            if (rtspClient.GetH264SPSPPS(ref sourceSPS, ref sourcePPS) == false)
            {
                return false;
            }

            // Stored as the Base64 SPS, a comma, then the Base64 PPS, in one string.
            this.sourceVideoSpsPps = Convert.ToBase64String(sourceSPS) + "," + Convert.ToBase64String(sourcePPS);
            if (string.IsNullOrEmpty(this.sourceVideoSpsPps))
                return false;

            // The video media description is required as well; if it is null, the track fails.
            sourceMediaDescription = rtspClient.GetVideoMediaDescription();
            if (this.sourceMediaDescription == null)
                return false;

            return true;
        }

        private bool InitializeAudioTrackInformation()
        {
            if (rtspClient.HasAudioStream() == false)
                return false;

            this.sourceMediaDescription = rtspClient.GetAudioMediaDescription();
            if (this.sourceMediaDescription == null)
                return false;

            // Some of the AAC streams contain 'control' atribute in the 'a=' section
            // this causes the parsing to create such attribute with all zeros for
            // 'mode' . So we remove the 'control' attribute manuallly. The consumer
            // does not need it anyways. This is noticed in Vicon systems only.
            this.sourceMediaDescription.Attributes.Remove("control");

            // H264 is the starting value. It is kept when the format parameters carry no mode or a
            // mode not listed below.
            RtpPacketType rtpPacketType = RtpPacketType.H264;

            if (this.sourceMediaDescription.MimeFormatParameters.ContainsKey("mode"))
            {
                // Each comparison upper-cases the mode first, so "aac-hbr" and "AAC-HBR" both
                // select AAC_HBR. MPEG4-GENERIC and MPA both map to RtpPacketType.MPA.
                if (this.sourceMediaDescription.MimeFormatParameters["mode"].ToString().ToUpper() == "AAC-HBR")
                    rtpPacketType = RtpPacketType.AAC_HBR;
                else if (this.sourceMediaDescription.MimeFormatParameters["mode"].ToString().ToUpper() == "MPEG4-GENERIC")
                    rtpPacketType = RtpPacketType.MPA;
                else if (this.sourceMediaDescription.MimeFormatParameters["mode"].ToString().ToUpper() == "PCMU")
                    rtpPacketType = RtpPacketType.PCMU;
                else if (this.sourceMediaDescription.MimeFormatParameters["mode"].ToString().ToUpper() == "MPA-ROBUST")
                    rtpPacketType = RtpPacketType.MPA_ROBUST;
                else if (this.sourceMediaDescription.MimeFormatParameters["mode"].ToString().ToUpper() == "MPA")
                    rtpPacketType = RtpPacketType.MPA;
            }

            // Built from the media description after the control attribute was removed.
            // ShutdownRtspClient clears it again.
            this.sourceAudioRtpPacketMediaFormatParameters = new RtpPacketMediaFormatParameters(this.sourceMediaDescription, rtpPacketType);

            return true;
        }

        private string GetSetupURL()
        {
            string url = string.Empty;

            // The stream checks are repeated here, so the URL always belongs to a track kind that
            // is present. With no match the empty string is returned, and StartupRtspClient treats
            // that as failure.
            if (sourceTrackType == TrackType.Video && rtspClient.HasH264VideoStream())
            {
                url = rtspClient.GetH264SetupURL();
            }
            else if (sourceTrackType == TrackType.Audio && rtspClient.HasAudioStream())
            {
                url = rtspClient.GetAudioSetupURL();
            }

            return url;
        }

        private void OnSourceRtpDataReceivedEvent(object sender, DataReceivedEventArgs e)
        {
            // Each RTP packet refreshes the arrival time used by the stall check, then is
            // re-raised with this source as sender. RTCP packets do not refresh it.
            this.lastRtpPacketArrivalTime = DateTime.UtcNow;
            if (RtpDataReceivedEvent != null)
                RtpDataReceivedEvent(this, e);
        }
        private void OnSourceRtcpDataReceivedEvent(object sender, DataReceivedEventArgs e)
        {
            if (RtcpDataReceivedEvent != null)
                RtcpDataReceivedEvent(this, e);
        }


        /// <summary>
        /// Timer callback, run on a thread-pool thread. It stops its own timer while working and
        /// sends OPTIONS, retrying once if the status is 401. It restarts the RTSP session when RTP
        /// has been silent for more than 30 seconds: for example, a last packet 35 seconds before
        /// the tick gives a 35-second span, so the client is torn down and the handshake and PLAY
        /// are repeated.
        /// </summary>
        private void OnRtspClientKeepAlive(object state)
        {
            if (isRunning == false)
                return;

            if (rtspClientKeepAlive == null)
                return;

            rtspClientKeepAlive.Change(-1, -1);

            try
            {
                TimeSpan timeSpan;

                if (rtspClient != null)
                {
                    // Send OPTIONS
                    int statusCode = rtspClient.SendRtspRequest(RtspAction.RTSP_OPTIONS);
                    if (statusCode == 401)
                        statusCode = rtspClient.SendRtspRequest(RtspAction.RTSP_OPTIONS);
                }

                DateTime currentTime = DateTime.UtcNow;
                // If no packet has arrived in last 30 seconds, restart the source
                if (this.lastRtpPacketArrivalTime < currentTime)
                {
                    timeSpan = currentTime - this.lastRtpPacketArrivalTime;
                    if (timeSpan.TotalSeconds > 30)
                    {
                        // Only the RTSP client and timer are released here; the endpoints stay, so
                        // StartPlayback finds them, starts any that are stopped and arms a new
                        // timer. If the restart fails, StartupRtspClient or StartPlayback has
                        // already called Shutdown, leaving isRunning false and no timer, so no
                        // further ticks follow.
                        this.ShutdownRtspClient();
                        if (this.StartupRtspClient() && this.StartPlayback())
                        {
                            TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "Restart for RTSP client at {0}:{1}/{2} successfull", sourceEndPoint.Address, sourceEndPoint.Port, sourceURL);
                        }
                        else
                        {
                            TraceQueue.TraceOld(this, TracingLevel.LOW, "Restart failure, RTSP client at {0}:{1}/{2}", sourceEndPoint.Address, sourceEndPoint.Port, sourceURL);
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                TraceQueue.TraceOld(e1);
            }
            finally
            {
                // Re-arms whichever timer the field now holds: the original one after a normal
                // tick, or the one StartPlayback created after a restart. A null field means the
                // source was shut down.
                if (rtspClientKeepAlive != null)
                    rtspClientKeepAlive.Change(new TimeSpan(0, 0, 0, keepAliveIntervalInSeconds), new TimeSpan(0, 0, 0, 0));
            }
        }
    }
}
