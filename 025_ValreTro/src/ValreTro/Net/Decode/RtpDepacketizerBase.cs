/*
 * Receives one RTSP-negotiated media track (H.264 video or audio), gathers its incoming RTP
 * packets into frames and hands each frame to an overridable assembler that copies the payloads
 * into MediaData and the StreamSaver. The caller drives the session in order: DescribeRtsp
 * (OPTIONS, DESCRIBE, SDP media description, packet type and SRTP depacketizer), then
 * SetupAndPlayRtsp (SETUP, PLAY), then FinishRtsp (RTP client with its worker thread, RTCP
 * receiver and sender, keep-alive timer). The RTP receive callback queues packets under a lock and
 * signals an event, and a background worker dequeues them and groups them by RTP timestamp. A
 * one-shot keep-alive timer sends GET_PARAMETER and, once the worker has gone too long without a
 * packet signal, rebuilds the RTSP session and clients. RTCP sender reports supply the RTP/NTP
 * timestamp pair used to stamp frames, and Shutdown tears everything down under Locker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using ValreTro.Common;
using ValreTro.Net.CryptoContext;
using ValreTro.Net.Rtcp;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using ValreTro.Net.SRtp;
using ValreTro.Net.Sdp;
using Calrevel.Net.Simplex;
using Calrevel.Net.Simplex.ProtocolCommunicationFactory;

namespace ValreTro.Net.Decode
{
    /// <summary>
    /// Abstract base for track-specific depacketizers, which override AssembleMediaFromRtp and must
    /// assign MediaData, because this class reads MediaData but never creates it.
    /// </summary>
    public abstract class RtpDepacketizerBase
    {
        protected readonly TraceQueue Log;

        // SSRC of the sender. Real-time Transport Control Protocol (RTCP) requires this
        // when making receiver reports.
        private uint _ssrc;

        private RtpClient _rtpClient;
        private RtcpClient _rtcpClient;
        protected RtspClient _rtspClient;

        /// <summary>
        /// Opened to the RTCP multicast address and port in StartupRtcp. SendRtcpReport does
        /// nothing while it is null.
        /// </summary>
        private INetworkSender _rtcpSender;

        /// <summary>
        /// Set by OnKeepAlive when packets stop arriving and cleared only after a full restart
        /// succeeds, so a failed restart is tried again on the next timer tick.
        /// </summary>
        private bool _lostConnection;

        private readonly string _username;
        private readonly string _password;

        /// <summary>
        /// Idle time in milliseconds, written only by the worker thread in 30 ms steps and read by
        /// the keep-alive timer callback. It grows only while the queue is empty and the wait times
        /// out.
        /// </summary>
        private int _msSinceLastPacketReceived;
        /// <summary>
        /// Fixed once in the constructor. Changing KeepAliveInterval afterwards does not change
        /// this threshold.
        /// </summary>
        private readonly int _maxDelayBeforeResetting;

        // Track the latest RTP Timestamp and NTP Timestamp from an RTCP Sender Report
        // Used to sync MediaData TimeStamps with NTP time
        private uint _rtcpRtpTimeStamp;
        /// <summary>
        /// Stays at MinValue, with the RTP stamp at 0, until the first RTCP sender report arrives.
        /// </summary>
        private DateTime _rtcpNtpTimeStamp = DateTime.MinValue;

        /// <summary>
        /// Signalled by RtpPacketReceiver for each accepted packet and by Shutdown to wake the
        /// worker so it can exit.
        /// </summary>
        private readonly AutoResetEvent _queueEvent = new AutoResetEvent(false);
        private Thread _workerThread;

        /// <summary>
        /// Filled in by AssembleMediaFromRtp for each frame. If a derived class has not assigned
        /// it, assembly throws and the frame is only logged.
        /// </summary>
        protected MediaData MediaData;

        // Local copy of RTP encryption options
        private readonly RtpEncryptionOptions _rtpEncryptionOptions;

        // Used for SRTP uncoding and decrypting
        private SRtpDepacketizer _srtpDepacketizer;

        // Used to send keep alive every n seconds to device server.
        private System.Threading.Timer _keepAliveTimer;

        // RTP Stream Track Info
        private int _rtpWrapCount;
        /// <summary>
        /// Single producer (RtpPacketReceiver) and single consumer (RtpThreadWorker). Enqueue and
        /// dequeue go through _rtpQueueLock.
        /// </summary>
        private readonly Queue<RtpPacketEventArgs> _rtpQueue = new Queue<RtpPacketEventArgs>();
        private readonly object _rtpQueueLock = new object();
        /// <summary>
        /// -1 means no packet has been seen yet. Otherwise it is the sequence number plus 65536 per
        /// wrap, and it is sent as the highest sequence in receiver reports.
        /// </summary>
        private int _extendedSeqNumber = -1;
        /// <summary>
        /// RequestVideoURL captured by DescribeRtsp. It is used for PLAY and when shutting down the
        /// RTSP client.
        /// </summary>
        private string _setupUrl = "";
        private MediaDescription _sdpMediaDescription;
        private bool _isVideo;
        private bool _isRunning;

        protected readonly StreamSaver StreamSaver;

        protected readonly object Locker;

        //
        // Track Missing RTP packets
        //
        int _lastPacketSeqNum;
        /// <summary>
        /// Sequence number of the last packet copied by AssembleMediaFromRtp. -1 before the first
        /// frame.
        /// </summary>
        private int _lastSeq = -1;
        private const int NumFramesToAverageStats = 90; // this works out to average over the last 3 seconds @ 30fps
        /// <summary>
        /// Returned unchanged when a frame cannot update the loss statistics.
        /// </summary>
        private double _prevAvgFractionPacketsMissing;
        /// <summary>
        /// Kept in step with _numMissedPacketsQueue as a sliding window of at most
        /// NumFramesToAverageStats frames.
        /// </summary>
        private readonly Queue<int> _numExpectedPacketsQueue = new Queue<int>();
        private readonly Queue<int> _numMissedPacketsQueue = new Queue<int>();

        /// <summary>
        /// RTP and RTCP receivers bind to this address, which covers all local interfaces.
        /// </summary>
        private readonly IPAddress _localAddress = IPAddress.Any;

        /// <summary>
        /// Get ClockRate based on the RTP SDP Media Description info for the loaded rtsp stream
        /// </summary>
        public int ClockRate
        {
            // Reads the clock rate from the media description chosen by DescribeRtsp, for example
            // 90000 for a 90 kHz clock.
            get
            {
                // Before a successful describe there is no description, so the rate reads as 0.
                if (_sdpMediaDescription != null)
                {
                    return Convert.ToInt32(_sdpMediaDescription.MediaClockRate);
                }
                else
                {
                    return 0;
                }
            }

        }

        /// <summary>
        /// In seconds. It sets the keep-alive timer's due time, and its value at construction also
        /// fixes the reset threshold.
        /// </summary>
        public int KeepAliveInterval { private get; set; }

        /// <summary>
        /// Set by DescribeRtsp from the SDP media description and passed to every RtpClient created
        /// afterwards.
        /// </summary>
        public RtpPacketMediaFormatParameters RtpPacketMediaFormatParameters { get; private set; }

        /// <summary>
        /// Set by DescribeRtsp. It selects how the RtpClient parses packets.
        /// </summary>
        public RtpPacketType RtpPacketType { get; private set; }

        /// <summary>
        /// Assigned the default factory in the constructor. It supplies the UDP or TCP network
        /// objects.
        /// </summary>
        private IProtocolCommunicationFactory ProtocolCommunicationFactory { get; set; }

        /// <summary>
        /// Needs _rtspClient to be non-null, so it can only be called after DescribeRtsp. Any lower
        /// transport other than UDP maps to TCP.
        /// </summary>
        private INetworkCommunicationFactory GetCommunicationFactory()
        {
            return _rtspClient.LowerTransport == RTPTransport.UDP
                       ? ProtocolCommunicationFactory.UDP
                       : ProtocolCommunicationFactory.TCP;
        }

        /// <summary>
        /// rtpOptions must be non-null. Its encryption options are kept for building the SRTP
        /// depacketizer in DescribeRtsp.
        /// </summary>
        protected RtpDepacketizerBase(string username, string password, RtpOptions rtpOptions)
        {
            Log = new TraceQueue(this);
            Locker = new object();
            // Must be set before the reset threshold is derived from it: 10 * 2 * 1000 gives 20000
            // ms.
            KeepAliveInterval = 10; // seconds

            _rtpEncryptionOptions = rtpOptions.RtpEncryption;

            _msSinceLastPacketReceived = 0;

            //Used to decide if we should attempt to reset the RTP client or not using video
            _maxDelayBeforeResetting = KeepAliveInterval * 2 * 1000;

            _username = username;
            _password = password;

            // Receives every assembled frame buffer from AssembleMediaFromRtp.
            this.StreamSaver = new StreamSaver(rtpOptions, "Receiver");

            this.ProtocolCommunicationFactory = new DefaultProtocolCommunicationFactory();
        }

        /// <summary>
        /// Empties any pending packets and logs only when there were some.
        /// </summary>
        protected void ClearRtpQueue()
        {
            if (_rtpQueue != null && _rtpQueue.Count > 0)
            {
                _rtpQueue.Clear();
                this.Log.DebugFormat("Clearing out the rtpPackets queue as it has items");
            }
        }

        /// <summary>
        /// Background loop that runs while _isRunning. It waits up to 30 ms when the queue is
        /// empty, takes one packet per pass under the lock, and groups packets into frames. A
        /// packet flagged as a frame start whose timestamp differs from the current group's first
        /// packet closes the group and sends it to AssembleMediaFromRtp. Continuation packets that
        /// arrive before any start packet are dropped. A frame is therefore delivered only when the
        /// next frame's first packet arrives.
        /// </summary>
        private void RtpThreadWorker()
        {
            try
            {
                // Survives across passes and holds the frame currently being built.
                var rtpPackets = new List<RtpPacketEventArgs>();

                while (_isRunning)
                {
                    // Wait for event on data processing
                    if (_rtpQueue.Count == 0)
                    {
                        // A signal resets the idle counter. Each timeout adds 30, so three empty
                        // waits in a row give 90 ms.
                        if (_queueEvent.WaitOne(30))
                        {
                            _msSinceLastPacketReceived = 0;
                        }
                        else
                        {
                            _msSinceLastPacketReceived += 30;
                        }
                        // Shutdown clears _isRunning before signalling, so the loop exits right
                        // after waking.
                        if (!_isRunning)
                        {
                            break;
                        }
                    }

                    RtpPacketEventArgs rtpPacket = null;
                    lock (_rtpQueueLock)
                    {
                        if (_rtpQueue.Count > 0)
                        {
                            rtpPacket = _rtpQueue.Dequeue();
                        }

                        // Bounds memory when decoding falls behind: once more than 10000 packets
                        // are waiting, the whole backlog is discarded.
                        if (_rtpQueue != null && _rtpQueue.Count > 10000)
                        {
                            _rtpQueue.Clear();
                            this.Log.DebugFormat("Clearing out the rtpPackets queue as it has over 10,000 items");
                        }
                    }

                    // Caps a single group that never receives a new start packet.
                    if (rtpPackets.Count > 10000)
                    {
                        rtpPackets.Clear();
                        this.Log.DebugFormat("Clearing out the rtpPackets list as it has over 10,000 items");
                    }

                    // Timestamp of the group's first packet, or 0 when the group is empty.
                    uint lastRtpTimeStamp = 0;

                    if (rtpPacket != null)
                    {
                        if (rtpPackets.Count > 0)
                        {
                            lastRtpTimeStamp = rtpPackets[0].Packet.TimeStamp;
                        }

                        if (rtpPacket.Packet.IsStartingFrame)
                        {
                            // Example: the group holds timestamp 1000 and a start packet with 4000
                            // arrives. The 1000 group is assembled, then a new group begins with
                            // the 4000 packet. A start packet with the same timestamp 1000 joins
                            // the existing group instead.
                            if (((rtpPackets.Count) > 0) && (lastRtpTimeStamp != rtpPacket.Packet.TimeStamp))
                            {
                                AssembleMediaFromRtp(rtpPackets);
                                rtpPackets.Clear();
                            }
                            rtpPackets.Add(rtpPacket);
                        }
                        else
                        {
                            // Only add the packet if we have already seen a valid starting packet
                            if (rtpPackets.Count > 0)
                            {
                                rtpPackets.Add(rtpPacket);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // Any exception ends the worker thread after being logged. Nothing here restarts
                // it.
                this.Log.DebugFormat("{0} occurred in RTP Thread Worker: {1}\r\n\r\nStack Trace:\r\n{2}",
                                     ex.GetType().Name, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Compares only the first and last sequence numbers against the packet count. Example:
        /// 65534, 65535, 0, 1 has first greater than last, so first becomes -2, and 1 - (-2) = 3
        /// equals 4 - 1, giving true. 10, 11, 13 gives 3 against 2, so false.
        /// </summary>
        private static bool HaveAllData(List<RtpPacketEventArgs> rtpPackets)
        {
            if (rtpPackets == null || rtpPackets.Count < 1)
            {
                return false;
            }

            int firstSeqNo = rtpPackets.First().Packet.SequenceNo;
            int lastSeqNo = rtpPackets.Last().Packet.SequenceNo;

            if (firstSeqNo > lastSeqNo) // this means the sequence number wrapped
            {
                firstSeqNo -= 65536;
            }

            if ((lastSeqNo - firstSeqNo) == (rtpPackets.Count - 1)) // there are n packets numbered sequentially, no packets missing from this frame
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Per-frame loss accounting. Packets are counted as missed both in the gap since the
        /// previous frame's last sequence number and in holes inside this frame, and every frame
        /// that updates is added to a 90-frame window. The average returned is total missed over
        /// total expected in that window, so frames with more packets weigh more.
        /// </summary>
        protected void GetMissingPacketStats(List<RtpPacketEventArgs> rtpPackets, out int numMissingPackets, out double fractionMissing, out double avgFractionMissing)
        {
            int numExpectedPackets = 0;
            numMissingPackets = 0;
            fractionMissing = 0;
            avgFractionMissing = _prevAvgFractionPacketsMissing;

            if (rtpPackets == null || rtpPackets.Count < 1)
            {
                return;
            }

            int firstSeqNo = rtpPackets.First().Packet.SequenceNo;
            int lastSeqNo = rtpPackets.Last().Packet.SequenceNo;

            // sequence probablity messed up, so don't update anything
            if ((firstSeqNo < 0) || (lastSeqNo < 0))
            {
                return; // avgFractionMissing = _prevAvgFractionPacketsMissing
            }

            if (firstSeqNo > lastSeqNo) // this means the sequence number wrapped
            {
                firstSeqNo -= 65536;
            }

            // compute the sequence number we expect the first packet to have remembering
            // that the last packet could be the last one in the previous frame
            int nextSeq = _lastPacketSeqNum + 1;
            // After 65535 the next expected sequence number wraps to 0. The stored value starts at
            // 0, so the first frame is expected to begin at 1.
            if (_lastPacketSeqNum == 65535)
            {
                nextSeq = 0;
            }
            // Stored before the checks below can return, so the next frame's gap is always
            // measured from this frame's last packet.
            _lastPacketSeqNum = lastSeqNo;

            // have we missed packets at the start of this frame?
            if (firstSeqNo != nextSeq)
            {
                // Example: the previous frame ended at 100 and this one starts at 105. nextSeq is
                // 101, so 4 packets (101 to 104) count as both expected and missing.
                int count = firstSeqNo - nextSeq;
                numExpectedPackets += count;
                numMissingPackets += count;
            }

            // Continuing the example: the frame spans 105 to 109 but holds 4 packets, so 5 are
            // expected and 1 is missing. The totals become 9 expected and 5 missing, a fraction of
            // 5/9, about 0.556.
            int numExpectedPacketThisFrame = lastSeqNo - firstSeqNo + 1;
            numExpectedPackets += numExpectedPacketThisFrame;
            int numPacketsThisFrame = rtpPackets.Count;
            numMissingPackets += (numExpectedPacketThisFrame - numPacketsThisFrame);

            // Leaves the fraction at 0 and the previous average, and keeps a zero or negative
            // total out of the division and the window.
            if (numExpectedPackets <= 0)
            {
                return;
            }

            // Extra packets, such as duplicates, can make the count exceed the span; this keeps
            // the missed count from going negative.
            if (numMissingPackets < 0)
            {
                numMissingPackets = 0;
            }

            fractionMissing = (double)numMissingPackets/(double)numExpectedPackets;

            _numExpectedPacketsQueue.Enqueue(numExpectedPackets);
            _numMissedPacketsQueue.Enqueue(numMissingPackets);

            // Both queues are trimmed together so their entries stay paired frame by frame.
            if (_numExpectedPacketsQueue.Count > NumFramesToAverageStats)
            {
                _numExpectedPacketsQueue.Dequeue();
                _numMissedPacketsQueue.Dequeue();
            }

            double sumExpected = _numExpectedPacketsQueue.Sum();
            double sumMissed = _numMissedPacketsQueue.Sum();
            // Every entry in the window has a positive expected count, so the divisor is never
            // zero here.
            avgFractionMissing = sumMissed/sumExpected;
            _prevAvgFractionPacketsMissing = avgFractionMissing;
        }

        /// <summary>
        /// Starts up UDP socket connection for receiving RTP data. Safe to call it multiple times in case the parameters change.
        /// </summary>
        /// <param name="port">Port to use</param>
        /// <param name="rtpPacketType">RTP packet type being used</param>
        private void StartupRtp(int port, RtpPacketType rtpPacketType)
        {
            // A repeat start runs the full Shutdown (timer, worker, RTCP, RTP) while the RTSP
            // client is hidden. Shutdown returns immediately if _isRunning is already false.
            if (_rtpClient != null)
            {
                // The RTSP session just set up is kept: Shutdown would end it.
                var rtspClient = _rtspClient;
                _rtspClient = null;
                Shutdown();
                _rtspClient = rtspClient;
            }

            // Must be set before the client starts so that RtpPacketReceiver accepts packets and
            // the new worker loop runs.
            _isRunning = true;

            // expected to throw exception on error
            StartupRtpClient(port, rtpPacketType);

            // a new queue is created each time we do a new describe.
            _workerThread = new Thread(this.RtpThreadWorker)
                                {
                                    Name = "RTP Queue Process Thread",
                                    Priority = ThreadPriority.AboveNormal,
                                    IsBackground = true
                                };
            // Background thread, so it does not keep the process alive.
            _workerThread.Start();
        }

        /// <summary>
        /// Starts a RTP client for RTP communication.
        /// </summary>
        private void StartupRtpClient(int port, RtpPacketType rtpPacketType)
        {
            // Detaches and shuts down any previous client before a new one takes the port.
            if (_rtpClient != null)
            {
                ShutdownRtpClient();
            }

            // Uses the media format parameters and SRTP depacketizer from DescribeRtsp and the
            // transport chosen by the RTSP client, so a successful describe must come first.
            _rtpClient = new RtpClient(rtpPacketType, this.RtpPacketMediaFormatParameters,
                                       this.GetCommunicationFactory(), _srtpDepacketizer);

            _rtpClient.RtpReceivedEvent += this.RtpPacketReceiver;
            _rtpClient.Startup(_localAddress, port);
        }

        // Makes a new RtspClient to communicate with an RTSP server

        /// <param name="streamInfo">The streamInfo</param>
        public bool DescribeRtsp(NetworkStreamInfo streamInfo)
        {
            // Runs under Locker together with Shutdown. The existing RTSP client is reused only if
            // it is connected and its URL, host and port all match streamInfo. Otherwise it is
            // shut down and replaced.
            lock (Locker)
            {
                if (_rtspClient == null ||
                    !_rtspClient.IsConnected ||
                    (_rtspClient.VideoFileName != streamInfo.RtspUrl ||
                     _rtspClient.ServerHost != streamInfo.RtspServer ||
                     _rtspClient.RtspServerPort != streamInfo.RtspPort))
                {
                    if (_rtspClient != null)
                    {
                        this.Log.Trace(TracingLevel.INFO, "Resetting RTSP client before requesting new RTSP Describe information");
                        _rtspClient.Shutdown(_setupUrl);
                    }

                    _rtspClient = new RtspClient
                    {
                        RtpPort = streamInfo.RtpPort,
                        RtcpPort = streamInfo.RtcpPort,
                        LowerTransport = streamInfo.LowerTransport,
                        UserName = _username,
                        Password = _password
                    };

                    _rtspClient.Startup(streamInfo.RtspServer, streamInfo.RtspPort, streamInfo.RtspUrl);
                }

                // Captured after any reconnect so PLAY and shutdown use the current client's URL.
                _setupUrl = _rtspClient.RequestVideoURL;

                // Requests RTSP OPTIONS
                Log.Debug("Sending RTSP OPTIONS: {0}", streamInfo);
                // -1 counts as failure. Any other status code continues.
                if (this.SendRtspCommand(RtspAction.OPTIONS) == -1)
                {
                    Log.Warn("RTSP OPTIONS failed: {0}", streamInfo);
                    return false;
                }

                // Requests RTSP DESCRIBE to get a SDP describing this session
                Log.Debug("Sending RTSP DESCRIBE: {0}", streamInfo);
                int statusCode = this.SendRtspCommand(RtspAction.DESCRIBE);
                if (statusCode == -1)
                {
                    Log.Warn("RTSP DESCRIBE failed: {0}", streamInfo);
                    return false;
                }

                // On 401 DESCRIBE is sent once more, with the credentials already set on the
                // client, and only a result of -1 fails that retry.
                if (statusCode == 401) // Authenticate
                {
                    Log.Debug("Auth required: {0}", streamInfo);
                    if (this.SendRtspCommand(RtspAction.DESCRIBE) == -1)
                    {
                        Log.Warn("Auth failed: {0}", streamInfo);
                        return false;
                    }
                }

                //
                // Specific to video or audio
                //
                _isVideo = streamInfo.IsVideo;
                if (_isVideo)
                {
                    byte[] sps = null;
                    byte[] pps = null;

                    Log.Debug("Getting SPS/PPS: {0}", streamInfo);
                    // Video requires the SPS and PPS to be obtainable from the session, or the
                    // describe fails. The values themselves are not kept here.
                    if (!_rtspClient.GetH264SPSPPS(ref sps, ref pps))
                    {
                        Log.Warn("Unable to get SPS PPS for {0}", streamInfo);
                        return false;
                    }

                    // Request and store SDP media description for video
                    _sdpMediaDescription = _rtspClient.GetVideoMediaDescription();
                }
                else
                {
                    // Request and store SDP media description for audio
                    _sdpMediaDescription = _rtspClient.GetAudioMediaDescription();
                }

                // The media format parameters and the packet type both come from the media
                // description chosen above.
                this.RtpPacketMediaFormatParameters =
                    RtpPacketFactory.GetPacketMediaFormatParameters(_sdpMediaDescription);

                this.RtpPacketType = RtpPacketFactory.GetPacketType(_sdpMediaDescription);

                //
                // Setup an SDes packet  for decrypting packets.
                //
                var contextAndCryptoPolicy =
                    _rtpEncryptionOptions.ContextFinder.Create(_sdpMediaDescription, _rtpEncryptionOptions.MasterKey,
                                                               _rtpEncryptionOptions.MasterSalt,
                                                               _rtpEncryptionOptions.RocTransmissionRate);

                // Built from the key and value of the pair the encryption options return.
                // StartupRtpClient passes it to the RtpClient, so a new describe takes effect only
                // when the client is restarted.
                _srtpDepacketizer = new SRtpDepacketizer(contextAndCryptoPolicy.Key, contextAndCryptoPolicy.Value);

                Log.Debug("Describe successful: {0}", streamInfo);
                return true;
            }
        }

        /// <summary>
        /// Requires a prior DescribeRtsp and stops at the first failing step.
        /// </summary>
        protected bool SetupAndPlayRtsp()
        {
            if (_rtspClient == null)
            {
                return false;
            }

            if (!SetupRtsp())
            {
                return false;
            }

            if (!PlayRtsp())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Video sends SETUP. A 401 aborts; otherwise it sends DESCRIBE again, then repeats SETUP,
        /// which must return 200. Audio needs one SETUP that returns 200. The track is chosen by
        /// _isVideo from the last describe.
        /// </summary>
        private bool SetupRtsp()
        {
            // Indicates where we should send data
            if (!_rtspClient.HasH264VideoStream() && !_rtspClient.HasAudioStream())
            {
                return false;
            }

            if (_isVideo)
            {
                string h264VideoSetupUrl = _rtspClient.GetH264SetupURL();

                if (string.IsNullOrEmpty(h264VideoSetupUrl))
                {
                    return false;
                }

                // Sends RTSP SETUP     
                this.Log.Trace(TracingLevel.INFO, "Sending RTSP Setup command to: {0}", h264VideoSetupUrl);
                // Only a 401 from the first SETUP aborts here. Other codes go on to the repeated
                // DESCRIBE and SETUP.
                if (this.SendRtspSetupCommand(h264VideoSetupUrl) == 401)
                {
                    this.Log.Trace(TracingLevel.WARN,
                                   "DESCRIBE failed for source rtsp://{0}:{1}/{2}",
                                   _rtspClient.ServerHost,
                                   _rtspClient.RtspServerPort,
                                   _rtspClient.RequestVideoURL);
                    return false;
                }

                if (this.SendRtspCommand(RtspAction.DESCRIBE) == -1)
                {
                    return false;
                }

                if (this.SendRtspSetupCommand(h264VideoSetupUrl) != 200)
                {
                    return false;
                }
            }
            else
            {
                string audioSetupUrl = _rtspClient.GetAudioSetupURL();
                if (string.IsNullOrEmpty(audioSetupUrl))
                {
                    this.Log.Trace(TracingLevel.WARN,
                                   "SETUP failed for source rtsp://{0}:{1}/{2}",
                                   _rtspClient.ServerHost,
                                   _rtspClient.RtspServerPort,
                                   _rtspClient.RequestVideoURL);
                    return false;
                }

                if (this.SendRtspSetupCommand(audioSetupUrl) != 200)
                {
                    return false;
                }
            }
            return true;
        }

        // Sends Rtsp PLAY
        private bool PlayRtsp()
        {
            // PLAY targets the URL captured by DescribeRtsp, not the track setup URL.
            if (this.SendRtspPlayCommand(_setupUrl) == -1)
            {
                this.Log.Trace(TracingLevel.WARN,
                               "PLAY failed for source rtsp://{0}:{1}/{2}",
                               _rtspClient.ServerHost,
                               _rtspClient.RtspServerPort,
                               _rtspClient.RequestVideoURL);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Order matters: StartupRtp may first tear down a previous session and then sets
        /// _isRunning, the RTCP endpoints come next, and the keep-alive timer is started last. A
        /// non-empty multicast address must be known, or StartupRtcp throws.
        /// </summary>
        protected bool FinishRtsp()
        {
            // Start up RTP client receiver.
            StartupRtp(_rtspClient.RtpPort, this.RtpPacketType);

            // Start up RTCP client receiver to receive and packets from server for keeping
            // client connection alive and the current server sends.
            this.StartupRtcp(_rtspClient.MultiCastAddress, _rtspClient.RtcpPort);

            // Start up send timer for Keep-Alive.
            if (_keepAliveTimer != null)
            {
                // Any earlier timer is stopped and disposed so only one keep-alive cycle exists.
                _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _keepAliveTimer.Dispose();
                _keepAliveTimer = null;
            }
            _keepAliveTimer = new System.Threading.Timer(OnKeepAlive);

            // A zero period makes this a single shot after KeepAliveInterval seconds. OnKeepAlive
            // re-arms it each time.
            _keepAliveTimer.Change(new TimeSpan(0, 0, 0, this.KeepAliveInterval), new TimeSpan(0, 0, 0, 0));
            this.Log.Debug("FinishRTSP completed for source rtsp://{0}:{1}/{2}", _rtspClient.ServerHost,
                           _rtspClient.RtspServerPort, _rtspClient.RequestVideoURL);
            return true;
        }

        /// <summary>
        /// Detaches the handler before shutting the client down.
        /// </summary>
        private void ShutdownRtpClient()
        {
            _rtpClient.RtpReceivedEvent -= this.RtpPacketReceiver;
            _rtpClient.Shutdown();
        }

        /// <summary>
        /// Also closes the RTCP sender, which StartupRtcp always creates together with the client.
        /// </summary>
        private void ShutdownRtcpClient()
        {
            _rtcpClient.RtcpReceivedEvent -= this.RtcpPacketReceiver;
            _rtcpClient.Shutdown();

            _rtcpSender.Close();
        }

        /// <summary>
        /// Send RTSP keep-alive or reset server connection if no data is readable.
        /// </summary>
        /// <param name="state"></param>
        private void OnKeepAlive(object state)
        {
            // Runs on a thread-pool thread. Returning here does not re-arm the timer, so the
            // keep-alive cycle ends once stopped or without an RTSP client.
            if (!_isRunning || _rtspClient == null)
            {
                return;
            }

            // After an exception the timer is left paused, which ends the cycle.
            bool failed = false;

            // Pause Timer
            _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                // GET_PARAMETER serves as the keep-alive and is sent once more after a 401.
                if (this.SendRtspCommand(RtspAction.GET_PARAMETER) == 401)
                {
                    this.SendRtspCommand(RtspAction.GET_PARAMETER);
                }

                string rtspStreamName;
                if (_isVideo)
                {
                    rtspStreamName = _rtspClient.GetH264SetupURL();
                }
                else
                {
                    rtspStreamName = _rtspClient.GetAudioSetupURL();
                }

                // With the default threshold of 20000 ms, this means roughly 667 consecutive 30 ms
                // empty waits by the worker.
                if (_msSinceLastPacketReceived > _maxDelayBeforeResetting)
                {
                    this.Log.DebugFormat(
                        String.Format(
                            "No RTP packets received for {0}, resetting stream, last packet was received {1}ms ago, threshold {2}ms",
                            rtspStreamName, _msSinceLastPacketReceived, _maxDelayBeforeResetting));
                    _lostConnection = true;
                    _msSinceLastPacketReceived = 0;
                }

                // With no loss detected, the finally block re-arms the timer and nothing else
                // happens.
                if (!_lostConnection)
                {
                    return;
                }

                this.Log.Trace(TracingLevel.INFO, string.Format("Attempting to restart {0}.", rtspStreamName));

                if (!_isRunning)
                {
                    return;
                }

                // Captures the connection details before the client is discarded, so the same
                // stream can be described again.
                var streamInfo = new NetworkStreamInfo
                                     {
                                         IsVideo = _isVideo,
                                         LowerTransport = _rtspClient.LowerTransport,
                                         RtcpPort = _rtspClient.RtcpPort,
                                         RtpPort = _rtspClient.RtpPort,
                                         RtspPort = _rtspClient.RtspServerPort,
                                         RtspServer = _rtspClient.ServerHost,
                                         RtspUrl = _rtspClient.VideoFileName
                                     };

                // Shutdown the current RtspClient; DescribeRtsp starts up a new one
                this.ShutdownRtspClient();

                // _rtspClient is null at this point, so DescribeRtsp creates a new client. On
                // failure _lostConnection stays true and the re-armed timer retries on the next
                // tick.
                if (!DescribeRtsp(streamInfo))
                {
                    return;
                }

                if (!SetupAndPlayRtsp())
                {
                    return;
                }

                // Only the network clients are replaced; the worker thread keeps running.
                // IPAddress.Parse throws on an invalid address, which marks the tick as failed and
                // leaves the timer paused.
                this.StartupRtpClient(_rtspClient.RtpPort, this.RtpPacketType);
                this.StartupRtcp(IPAddress.Parse(_rtspClient.MultiCastAddress), _rtspClient.RtcpPort);
                _lostConnection = false;
            }
            catch (Exception ex)
            {
                this.Log.Log(ex);
                failed = true;
            }
            finally
            {
                // Re-arms the single-shot timer unless shutdown has started or this tick threw.
                if (_isRunning && _keepAliveTimer != null && !failed)
                {
                    // Resume timer
                    _keepAliveTimer.Change(new TimeSpan(0, 0, 0, this.KeepAliveInterval), new TimeSpan(0, 0, 0, 0));
                }
            }
        }

        /// <summary>
        /// Rejects an empty or unparseable address by throwing, before any socket is touched.
        /// </summary>
        private void StartupRtcp(string multicastAddress, int port)
        {
            if (string.IsNullOrEmpty(multicastAddress))
            {
                throw new ArgumentException("multicastAddress");
            }
            IPAddress address;
            if (!IPAddress.TryParse(multicastAddress, out address))
            {
                throw new ArgumentNullException("multicastAddress");
            }

            this.StartupRtcp(address, port);
        }

        /// <summary>
        /// Starts up UDP sockets for sending and receiving RTCP data.
        /// </summary>
        /// <param name="multicastAddress">Multicast IP Address to use</param>
        /// <param name="port">Port to use</param>
        private void StartupRtcp(IPAddress multicastAddress, int port)
        {
            // Replaces any existing RTCP client and sender.
            if (_rtcpClient != null)
            {
                ShutdownRtcpClient();
            }

            _rtcpClient = new RtcpClient(this.GetCommunicationFactory());
            _rtcpClient.RtcpReceivedEvent += this.RtcpPacketReceiver;
            _rtcpClient.Startup(_localAddress, port);

            // The sender uses the same transport factory as the receiver and sends to the
            // multicast address on the RTCP port, while the receiver binds to every local
            // interface on that port.
            _rtcpSender = this.GetCommunicationFactory().CreateNetworkSender();
            _rtcpSender.Open(new IPEndPoint(multicastAddress, port));
            this.Log.Trace(TracingLevel.VERBOSE, " -- Started up RTCP Sender to {0}:{1} --", multicastAddress, port);
        }

        /// <summary>
        /// Closes all UDP sockets and stops their connections.
        /// </summary>
        public void Shutdown()
        {
            // _isRunning makes repeated calls return at once. The timer is stopped first so
            // OnKeepAlive cannot restart clients mid-teardown, then the worker, then RTCP, RTP and
            // RTSP. Errors from each client are swallowed and its field is cleared anyway.
            lock (Locker)
            {
                if (!_isRunning)
                {
                    return;
                }

                _isRunning = false;

                try
                {
                    // Shutdown Keep Alive timer
                    if (_keepAliveTimer != null)
                    {
                        var waitHandle = new ManualResetEvent(false);
                        _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _keepAliveTimer.Dispose(waitHandle);
                        // Dispose signals the handle once any running callback has finished. The
                        // wait is capped at 2 seconds.
                        waitHandle.WaitOne(2000);
                        _keepAliveTimer = null;
                    }

                    // Shutdown worker thread update process.
                    if (_workerThread != null)
                    {
                        // Cause this thread to run through the end of the while loop
                        _queueEvent.Set();
                        // Waits up to 10 seconds for the worker to see _isRunning false. The
                        // thread is aborted only if it has not finished by then.
                        bool terminated = _workerThread.Join(10000);
                        if (!terminated)
                        {
                            _workerThread.Abort();
                        }

                        _workerThread = null;
                    }

                    // Shutdown RTCP client.
                    try
                    {
                        if (_rtcpClient != null)
                        {
                            ShutdownRtcpClient();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        _rtcpClient = null;
                    }

                    // Shutdown RTP client.
                    try
                    {
                        if (_rtpClient != null)
                        {
                            ShutdownRtpClient();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        _rtpClient = null;
                    }

                    // Shutdown RTSP.
                    ShutdownRtspClient();
                }
                catch (Exception ex)
                {
                    this.Log.DebugFormat("{0} occurred in shutdown: {1}\r\n\r\nStack Trace:\r\n{2}",
                                         ex.GetType().Name, ex.Message, ex.StackTrace);
                }
            }

        }

        /// <summary>
        /// Shutdown the rtsp client.
        /// </summary>
        private void ShutdownRtspClient()
        {
            // Errors are swallowed and the field is cleared regardless, so callers can always
            // create a fresh client afterwards.
            try
            {
                if (_rtspClient != null)
                {
                    this.Log.Trace(TracingLevel.INFO, "Shutting down {0}", _setupUrl);
                    _rtspClient.Shutdown(_setupUrl);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _rtspClient = null;
            }

        }

        /// <summary>
        /// Method to handle packets from RTCP.
        /// </summary>
        protected virtual void RtcpPacketReceiver(
            object sender,
            RtcpPacketEventArgs eventArgs)
        {
            // Store the latest RTP Timestamp and NTP Timestamp from an RTCP Sender
            // Report to use for syncing MediaData TimeStamps with NTP time
            _rtcpRtpTimeStamp = eventArgs.Packet.RtpTimestamp;
            // Each report overwrites the pair, so frames are always stamped against the most
            // recent sender report.
            _rtcpNtpTimeStamp = eventArgs.Packet.UtcNTPTimestamp;
        }

        /// <summary>
        /// Converts a fraction to 8-bit fixed point: 0.25 becomes 64. It sends only when the sender
        /// exists and is open, passing the sender's SSRC and the extended highest sequence number.
        /// </summary>
        protected void SendRtcpReport(double fractionLost)
        {
            if (_rtcpSender == null)
                return;

            // send an RTCP receiver report
            var rtcpReport = new RtcpReceiverReport() { fractionLost = (byte)(fractionLost * 256) };
            if (_rtcpSender.IsOpen)
                _rtcpSender.Send(rtcpReport.GetReport(_ssrc, (uint) _extendedSeqNumber),i=>{});
        }

        /// <summary>
        /// Method to handle packets from RTP.
        /// </summary>
        private void RtpPacketReceiver(object sender, RtpPacketEventArgs eventArgs)
        {
            // Called for each packet the RTP client receives. Packets are dropped once shutdown
            // has begun or when they have no payload buffer.
            if (!_isRunning || // shutting down, don't keep queuing
                eventArgs == null ||
                eventArgs.Packet == null ||
                eventArgs.Packet.OutputBuffer == null)
            {
                return;
            }

            // SSRC only set once - needed for RTCP
            if (_ssrc == 0)
            {
                // The first nonzero SSRC is kept for the rest of the session.
                _ssrc = eventArgs.Packet.SSRC;
            }

            //Track wrapping for sequence numbers.
            if (eventArgs.Packet.SequenceNo == 0 && _extendedSeqNumber >= 0)
            {
                // A wrap is counted when sequence 0 arrives after at least one earlier packet.
                // Example: after one wrap, sequence 5 extends to 65541.
                _rtpWrapCount++;
            }
            _extendedSeqNumber = eventArgs.Packet.SequenceNo + (65536*_rtpWrapCount);

            lock (_rtpQueueLock)
            {
                // Only packets marked for the decoder are queued. The event is still set, so any
                // accepted packet resets the worker's idle counter.
                if (eventArgs.Packet.SendToDecoder)
                {
                    _rtpQueue.Enqueue(eventArgs);
                }
            }

            // Wake up processing thread to do work
            _queueEvent.Set();
        }

        /// <summary>
        /// Sends an RTSP command, returns -1 if there is no RTSP client.
        /// </summary>
        private int SendRtspCommand(RtspAction action)
        {
            // Every RTSP request goes through one of these helpers, which turn a missing client
            // into -1.
            if (_rtspClient != null)
            {
                return _rtspClient.SendRtspRequest(action);
            }

            return -1;
        }

        /// <summary>
        /// Sends an RTSP setup command, returns -1 if there is no RTSP client.
        /// </summary>
        private int SendRtspSetupCommand(string setupUrl)
        {
            if (_rtspClient != null)
            {
                return _rtspClient.SendRtspSetupRequest(setupUrl);
            }

            return -1;
        }

        /// <summary>
        /// Sends an RTSP play command, returns -1 if there is no RTSP client.
        /// </summary>
        private int SendRtspPlayCommand(string setupUrl)
        {
            if (_rtspClient != null)
            {
                return _rtspClient.SendRtspPlayRequest(setupUrl);
            }

            return -1;
        }

        /// <summary>
        /// Handles reassembly of List of rtp packet data into a frame
        /// Override this in subclass to handle specific media type from RTP
        /// </summary>
        protected virtual void AssembleMediaFromRtp(List<RtpPacketEventArgs> rtpPackets)
        {
            // Concatenates the packet payloads in list order into a new buffer. The frame takes
            // its number from the first packet's sequence number and its timestamp from the first
            // packet's RTP timestamp. The NTP time comes from the latest RTCP pair and the SDP
            // clock rate, and sequence gaps are logged across frame boundaries. Derived classes
            // override this for their media format.
            try
            {
                // Getting complete data?
                MediaData.IsDataComplete = HaveAllData(rtpPackets);

                //
                // Append all rtp packets into MediaData as the media from the rtp.
                //

                int index = 0;

                int len = rtpPackets.Sum(x => x.Packet.OutputBuffer.Length);
                MediaData.Media = new byte[len];

                // The frame number is the first packet's RTP sequence number, not a running count.
                MediaData.FrameNumber = (int) rtpPackets.First().Packet.SequenceNo;
                MediaData.TimeStamp = (long) rtpPackets.First().Packet.TimeStamp;

                // Before any sender report has arrived, the pair passed in is 0 and
                // DateTime.MinValue.
                MediaData.NTPTimeStamp = CalcNTPTimeStamp.NTPTimeStamp(_rtcpRtpTimeStamp, _rtcpNtpTimeStamp,
                                                                       MediaData.TimeStamp,
                                                                       Convert.ToInt32(
                                                                           _sdpMediaDescription.MediaClockRate));

                // loop through to reassemble the byte output to coalesce fragmented NALs
                foreach (var rtpEventArgs in rtpPackets)
                {
                    // check for sequence number gaps
                    int lastSeqNoPlusOne = rtpEventArgs.Packet.SequenceNo - 1;

                    // Logs when a packet does not follow the previous one, except right after
                    // 65535. Example: last 200 and current 203 logs a difference of 203 - 200 = 3.
                    if ((_lastSeq != lastSeqNoPlusOne) && (_lastSeq != 65535))
                    {
                        this.Log.Trace(String.Format("MISSING PACKET Last Seq No: {0}  Current Seq No: {1}  Missed Packets: {2}", _lastSeq, rtpEventArgs.Packet.SequenceNo, (rtpEventArgs.Packet.SequenceNo - _lastSeq)));
                    }

                    _lastSeq = rtpEventArgs.Packet.SequenceNo;

                    // The buffer was sized to the sum of all payload lengths, so the running
                    // offset ends exactly at its length.
                    rtpEventArgs.Packet.OutputBuffer.CopyTo(MediaData.Media, index);
                    index += rtpEventArgs.Packet.OutputBuffer.Length;
                }

                // Each complete frame buffer goes to the StreamSaver once.
                this.StreamSaver.Save(MediaData.Media);
            }
            catch (Exception ex)
            {
                // On error the frame is only logged, and the worker carries on with the next
                // group.
                Log.Log(ex);
            }
        }
    }
}
