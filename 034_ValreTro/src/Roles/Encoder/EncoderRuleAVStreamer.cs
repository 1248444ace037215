/*
 * Sends RTP and RTCP packets to an optional multicast group and to per-session unicast
 * destinations. Multicast uses the given endpoint for RTP and port+1 for RTCP. Unicast senders
 * live in two dictionaries keyed by session; they are created over UDP or TCP through the protocol
 * factory and opened only by StartUnicastSender. Startup must run before unicast senders can be
 * added, because it creates the dictionaries. Each send goes to the multicast sender if it is
 * running, then to every open unicast sender.
 */
using FENVAVEL.Logging;
using Calrevel.Net.Simplex;
using Calrevel.Net.Simplex.ProtocolCommunicationFactory;
using ValreTro.Net.Rtcp;
using ValreTro.Net.Rtp;
using ValreTro.Net.Rtsp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using ValreTro.Net;
using ValreTro.SystemCore;

namespace ValreTro.Roles.Encoder
{
    public class AVStreamer
    {
        IPEndPoint multicastIPEndPoint;

        MulticastSender rtpMulticastSender;
        MulticastSender rtcpMulticastSender;

        ConcurrentDictionary<string, AVStreamerNetworkSender> rtpUnicastSenders;
        ConcurrentDictionary<string, AVStreamerNetworkSender> rtcpUnicastSenders;

        /// <summary>
        /// Set to the default factory in the constructor. It supplies UDP and TCP network senders.
        /// </summary>
        IProtocolCommunicationFactory ProtocolCommunicationFactory { get; set; }

        protected readonly TraceQueue Log;

        public AVStreamer(IPEndPoint multicastIPEndPoint)
        {
            this.multicastIPEndPoint = multicastIPEndPoint;

            Log = new TraceQueue(this);

            this.ProtocolCommunicationFactory = new DefaultProtocolCommunicationFactory();
        }

        /// <summary>
        /// Calls Shutdown first, so restarting discards every existing sender before new empty
        /// dictionaries are made. Always returns true.
        /// </summary>
        public bool Startup()
        {
            Shutdown();

            rtpUnicastSenders = new ConcurrentDictionary<string, AVStreamerNetworkSender>();
            rtcpUnicastSenders = new ConcurrentDictionary<string, AVStreamerNetworkSender>();

            return true;
        }

        public void Shutdown()
        {
            StopMulticastSender();
            RemoveAllUnicastSenders();
            rtpUnicastSenders = null;
            rtcpUnicastSenders = null;
        }

        /// <summary>
        /// Close errors are logged, not rethrown, so one failing sender does not stop a loop that
        /// closes the others.
        /// </summary>
        void ShutdownUnicastSender(AVStreamerNetworkSender u)
        {
            try
            {
                u.Sender.Close();
            }
            catch(Exception e)
            {
                Log.Info(e.ToString());
            }
        }

        public void SendRtp(RtpPacket rtpPacket, int index = 0)
        {
                SendRtp(rtpPacket.OutputBuffer, rtpPacket.BufferLength, index);
        }

        public void SendRtcp(RtcpPacket rtcpPacket)
        {
            SendRtcp(rtcpPacket.OutputBuffer, rtcpPacket.BufferLength);
        }

        public void SendRtp(byte[] buffer, int length, int index = 0)
        {
            SendData(rtpMulticastSender, rtpUnicastSenders, buffer, length, index);
        }

        public void SendRtcp(byte[] buffer, int length)
        {
            SendData(rtcpMulticastSender, rtcpUnicastSenders, buffer, length);
        }

        /// <summary>
        /// The multicast send waits at most 100 ms and does not throw on timeout. Unicast sending
        /// is skipped while the dictionaries are null, that is, before Startup or after Shutdown.
        /// </summary>
        void SendData(MulticastSender sender, ConcurrentDictionary<string, AVStreamerNetworkSender> unicastSenders, byte[] buffer, int length, int index = 0)
        {
            if (sender != null && sender.IsRunning)
                sender.SendDataAsync(buffer, length).Wait(100);

            if (unicastSenders == null)
                return;

            var data = buffer;
            // The unicast Send takes a whole array, so a longer buffer is trimmed. Example: a
            // 1500-byte buffer with length 200 sends a 200-byte copy.
            if (length < buffer.Length)
            {
                data = new byte[length];
                Array.Copy(buffer, data, length);
            }

            foreach(var p in unicastSenders)
            {
                var sender1 = p.Value;
                // Senders not yet opened are skipped. The completion callback ignores its result.
                if(sender1.Sender.IsOpen)
                    sender1.Sender.Send(data, i => {});
            }
        }

        /// <summary>
        /// Does nothing before Startup or after Shutdown, when the dictionary is null.
        /// </summary>
        public void AddRtpUnicastSender(string session, IPEndPoint ipEndPoint, LowerTransport lowerTransport)
        {
            if (rtpUnicastSenders == null)
                return;

            AddUnicastSender(session, rtpUnicastSenders, ipEndPoint, lowerTransport);
        }

        public void AddRtcpUnicastSender(string session, IPEndPoint ipEndPoint, LowerTransport lowerTransport)
        {
            if (rtcpUnicastSenders == null)
                return;

            AddUnicastSender(session, rtcpUnicastSenders, ipEndPoint, lowerTransport);
        }

        /// <summary>
        /// Adding a session that already exists replaces its entry; the old sender is dropped from
        /// the set and closed.
        /// </summary>
        void AddUnicastSender(string session, ConcurrentDictionary<string, AVStreamerNetworkSender> dictionary, IPEndPoint ipEndPoint, LowerTransport lowerTransport)
        {
            AVStreamerNetworkSender u = null;
            if (dictionary.TryGetValue(session, out u))
            {
                if (dictionary.TryRemove(session, out u))
                    ShutdownUnicastSender(u);
            }

            var communicationFactory = GetCommunicationFactoryFromLowerTransport(lowerTransport);

            // The new sender is created closed. It only sends after StartUnicastSender opens it
            // toward the stored endpoint.
            u = new AVStreamerNetworkSender(communicationFactory.CreateNetworkSender(), ipEndPoint);

            dictionary.TryAdd(session, u);
        }

        INetworkCommunicationFactory GetCommunicationFactoryFromLowerTransport(LowerTransport lowerTransport)
        {
            // Any transport other than TCP, including unknown values, falls back to UDP.
            switch (lowerTransport)
            {
                case LowerTransport.UDP:
                default:
                    return ProtocolCommunicationFactory.UDP;
                case LowerTransport.TCP:
                    return ProtocolCommunicationFactory.TCP;
            }

        }

        public void RemoveRtpUnicastSender(string session)
        {
            if (rtpUnicastSenders == null)
                return;

            RemoveUnicastSender(rtpUnicastSenders, session);
        }

        public void RemoveRtcpUnicastSender(string session)
        {
            if (rtcpUnicastSenders == null)
                return;

            RemoveUnicastSender(rtcpUnicastSenders, session);
        }

        /// <summary>
        /// Closes every sender in both sets before clearing them. The dictionaries themselves stay
        /// usable.
        /// </summary>
        public void RemoveAllUnicastSenders()
        {
            if (rtpUnicastSenders != null)
            {
                foreach (var z in rtpUnicastSenders)
                {
                    ShutdownUnicastSender(z.Value);
                }
                rtpUnicastSenders.Clear();
            }

            if (rtcpUnicastSenders != null)
            {
                foreach (var z in rtcpUnicastSenders)
                {
                    ShutdownUnicastSender(z.Value);
                }
                rtcpUnicastSenders.Clear();
            }
        }

        /// <summary>
        /// The RTCP sender is only started if the RTP start returned true, because of short-circuit
        /// evaluation.
        /// </summary>
        public bool StartUnicastSender(string session)
        {
            return StartUnicastSender(rtpUnicastSenders, session) && StartUnicastSender(rtcpUnicastSenders, session);
        }

        /// <summary>
        /// Starts each multicast sender only if it is missing or stopped, with RTCP on the next
        /// port, for example 5000 and 5001. If either start throws, both are stopped, so the pair
        /// runs together or not at all.
        /// </summary>
        public void StartMulticastSender(string session)
        {
            bool failed = false;

            if (multicastIPEndPoint == null)
                return;

            if (rtpMulticastSender == null || !rtpMulticastSender.IsRunning)
            {
                try
                {
                    rtpMulticastSender = new MulticastSender();
                    rtpMulticastSender.Startup(multicastIPEndPoint.Address, multicastIPEndPoint.Port);
                }
                catch(Exception e)
                {
                    Log.Error(e.ToString());
                    failed = true;
                }
            }

            if (rtcpMulticastSender == null || !rtcpMulticastSender.IsRunning)
            {
                try
                {
                    rtcpMulticastSender = new MulticastSender();
                    rtcpMulticastSender.Startup(multicastIPEndPoint.Address, multicastIPEndPoint.Port+1);
                }
                catch(Exception e)
                {
                    Log.Error(e.ToString());
                    failed = true;
                }
            }

            if (failed)
            {
                StopMulticastSender();
            }
        }

        /// <summary>
        /// Each shutdown has its own try block so the second still runs. Both fields end up null
        /// even after an error.
        /// </summary>
        public void StopMulticastSender()
        {
            try
            {
                if (rtpMulticastSender != null)
                {
                    rtpMulticastSender.Shutdown();
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            rtpMulticastSender = null;

            try
            {
                if (rtcpMulticastSender != null)
                {
                    rtcpMulticastSender.Shutdown();
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            rtcpMulticastSender = null;
        }

        /// <summary>
        /// Returns false when the session is unknown or its sender is already open.
        /// </summary>
        bool StartUnicastSender(ConcurrentDictionary<string, AVStreamerNetworkSender> dictionary, string session)
        {
            AVStreamerNetworkSender u = null;
            if (dictionary.TryGetValue(session, out u))
            {
                if (!u.Sender.IsOpen)
                {
                    if (StartUnicastSender(u))
                        return true;
                }
            }
            return false;
        }

        bool StartUnicastSender(AVStreamerNetworkSender u)
        {
            try
            {
                u.Sender.Open(u.EndPoint);
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return true;
        }

        /// <summary>
        /// Removes the entry first and closes the sender only if this call removed it, so a
        /// concurrent removal cannot close it twice.
        /// </summary>
        void RemoveUnicastSender(ConcurrentDictionary<string, AVStreamerNetworkSender> dictionary, string session)
        {
            AVStreamerNetworkSender u;
            if (dictionary.TryRemove(session, out u))
            {
                ShutdownUnicastSender(u);
            }
        }
    }

    /// <summary>
    /// Pairs a network sender with the destination endpoint it is opened toward.
    /// </summary>
    class AVStreamerNetworkSender
    {
        public INetworkSender Sender { get; private set; }
        public IPEndPoint EndPoint { get; private set; }

        public AVStreamerNetworkSender(INetworkSender networkSender, IPEndPoint endPoint)
        {
            Sender = networkSender;
            EndPoint = endPoint;
        }
    }
}
