/*
 * Accepts one TCP peer, turns each buffer it receives into an H.264 frame event, and agrees a
 * framing version with that peer. Start listens on the endpoint. On a connection it stops
 * listening, hooks up the peer's events and asks the peer to switch to version 2. Buffers that
 * begin with a text prefix are read as comma-separated control replies. All other buffers go
 * through the current frame strategy. That strategy starts at version 1 and switches to version 2
 * only after the peer reports Success for the outstanding request. Stop either closes the peer or
 * stops listening.
 */
using System;
using System.Text;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using Calrevel.Net;
using Calrevel.Net.Endpoint;

namespace Calrevel.Quateza.ScreenProjector.ScreenProjectorInput.H264Source
{
    using System.Collections.Generic;
    using System.Linq;

    public class AcceptorH264Source : IH264Source
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(AcceptorH264Source));

        private readonly IAcceptor _acceptor;
        private IEndpoint _endpoint;
        private IPeerConnection _peerConnection;
        /// <summary>
        /// Frame decoder for the agreed version; it starts as version 1 and is only replaced in
        /// ChangeVersionTo.
        /// </summary>
        private Action<byte[]> _dataReceivedStrategy;

        /// <summary>
        /// Serialises Stop, which is called by outside callers, by a failed Start and by the peer's
        /// Closed event.
        /// </summary>
        private readonly object _peerLock;

        /// <summary>
        /// Count of frames raised so far; it is used as the frame number, and also as the timestamp
        /// under version 1.
        /// </summary>
        private int _framesSent;

        public event Action Stopped = () => { };
        public event Action<H264FrameEventArgs> FrameAvaliable = c => { };

        /// <summary>
        /// Id of the outstanding version-change request; a reply carrying any other id is answered
        /// with UnknownCommand.
        /// </summary>
        private string _changeVersionToId;

        private const int CurrentVersion = 2;
        private const string MessagePrefix = "MessageFollows";
        private const string ChangeVersionCommand = "ChangeVersionTo";

        public AcceptorH264Source(IAcceptor acceptor)
        {
            _acceptor = acceptor;
            _peerLock = new object();
            _framesSent = 0;
            _dataReceivedStrategy = MakeH264FrameAndFireEventVersion1;
        }

        /// <summary>
        /// Result codes sent to the peer as their enum names through ToString.
        /// </summary>
        enum ResultValues
        {
            Success,
            Failed,
            UnknownCommand
        }

        public void Start(System.Net.IPAddress address, int port)
        {
            _endpoint = new TcpEndpoint(new System.Net.IPEndPoint(address, port));
            // Runs when a peer connects: listening on the endpoint stops before the peer is stored
            // and started.
            var result = _acceptor.Listen(_endpoint, peer =>
                                                         {
                                                             _acceptor.Stop(_endpoint);

                                                             _peerConnection = peer;
                                                             _peerConnection.Closed += (p, wasExpected) => Stop();
                                                             _peerConnection.DataReceived += PeerConnectionOnDataReceived;
                                                             _peerConnection.Start();

                                                             // Sends "ID1,ChangeVersionTo,2" to the peer; its
                                                             // reply is matched against this id.
                                                             _changeVersionToId = "ID1";
                                                             Send(_changeVersionToId, ChangeVersionCommand,
                                                                  CurrentVersion.ToString());
                                                         });
            // If listening fails, Stop only clears the endpoint, because no peer exists yet, so
            // Stopped is not raised.
            if (!result)
            {
                Stop();
            }
        }

        /// <summary>
        /// Control replies look like prefix,id,result[,args...]; anything without the prefix is
        /// frame data for the current strategy.
        /// </summary>
        private void PeerConnectionOnDataReceived(IPeerConnection peerConnection, byte[] data)
        {
            if (!DoesMessageFollow(data))
            {
                _dataReceivedStrategy(data);
                return;
            }

            var commandString = GetString(data);
            Log.Debug("Command came in: {0}", commandString);

            // Example: "MessageFollows,ID1,Success,2" splits into four parts: id "ID1", result
            // "Success" and args ["2"].
            var components = commandString.Split(new[] { ',' });
            if (components.Length < 3)
            {
                Log.Warn("Command in incorrect format");
                return;
            }

            var id = components[1];
            var result = components[2];
            var args = components.Skip(3).ToList();

            if (id != _changeVersionToId)
            {
                Send(id, ResultValues.UnknownCommand);
                return;
            }

            // A Failed or UnknownCommand reply leaves the current version in place and sends
            // nothing back.
            if (result != ResultValues.Success.ToString())
            {
                Log.Debug("Success not reported, not changing version");
                return;
            }

            ChangeVersionTo(id, args);
        }

        /// <summary>
        /// Takes the version from the first argument and answers with the same id: Success if it
        /// switched, Failed if the argument is missing, not an integer, or not 1 or 2.
        /// </summary>
        private void ChangeVersionTo(string id, List<string> data)
        {
            int ver;
            if (data.Count < 1
                || !int.TryParse(data[0], out ver))
            {
                Send(id, ResultValues.Failed);
                return;
            }

            Log.Debug("Setting peer version to {0}", ver);
            switch (ver)
            {
                case 1:
                    _dataReceivedStrategy = MakeH264FrameAndFireEventVersion1;
                    break;
                case 2:
                    _dataReceivedStrategy = MakeH264FrameAndFireEventVersion2;
                    break;
                default:
                    Log.Warn("Unsupported version sent ({0}), not taking any action.", ver);
                    Send(id, ResultValues.Failed);
                    return;
            }
            Send(id, ResultValues.Success);
        }

        /// <summary>
        /// Decodes only the first bytes as UTF-8 and compares them with the prefix; buffers shorter
        /// than the prefix count as frame data.
        /// </summary>
        private static bool DoesMessageFollow(byte[] data)
        {
            if (data.Length < MessagePrefix.Length)
            {
                return false;
            }

            return GetString(data, 0, MessagePrefix.Length) == MessagePrefix;
        }

        private static string GetString(byte[] data, int index, int length)
        {
            return Encoding.UTF8.GetString(data, index, length);
        }

        private static string GetString(byte[] data)
        {
            return GetString(data, 0, data.Length);
        }

        private void Send(string id, ResultValues result, string args = null)
        {
            Send(id, result.ToString(), args);
        }

        /// <summary>
        /// With null args the line ends in an empty field, e.g. "ID1,Success,".
        /// </summary>
        private void Send(string id, string message, string args = null)
        {
            var toSend = string.Format("{0},{1},{2}", id, message, args);
            Send(toSend);
        }

        private void Send(string text)
        {
            Log.Debug("Sending: {0}", text);
            var toSend = Encoding.UTF8.GetBytes(text);
            // Needs a connected peer; it is reached from the connection callback and from data
            // received on that peer.
            _peerConnection.SendData(toSend);
        }

        /// <summary>
        /// Version 2 framing: the first 8 bytes are a 64-bit timestamp, read in machine byte order
        /// by BitConverter, and the rest is the frame. Example: a 20-byte buffer gives a 12-byte
        /// frame.
        /// </summary>
        private void MakeH264FrameAndFireEventVersion2(byte[] data)
        {
            if (data == null || data.Length < sizeof(long))
            {
                Log.Warn("Frame too short to contain a timestamp, dropping it.");
                return;
            }

            var timestamp = BitConverter.ToInt64(data, 0);
            var rest = new byte[data.Length - 8];
            Array.Copy(data, 8, rest, 0, rest.Length);

            MakeH264FrameAndFireEvent(rest, timestamp);
        }

        /// <summary>
        /// Version 1 framing: the whole buffer is the frame, and the frame count stands in as the
        /// timestamp.
        /// </summary>
        private void MakeH264FrameAndFireEventVersion1(byte[] data)
        {
            MakeH264FrameAndFireEvent(data, _framesSent);
        }

        /// <summary>
        /// Each frame is marked complete. The counter is incremented after the handlers run, so the
        /// first frame is number 0.
        /// </summary>
        private void MakeH264FrameAndFireEvent(byte[] data, long timestamp)
        {
            var evt = new H264FrameEventArgs();
            var frame = new H264Frame();
            frame.Media = data;
            frame.TimeStamp = timestamp;
            frame.FrameNumber = _framesSent;
            frame.IsDataComplete = true;
            evt.h264Frame = frame;

            FrameAvaliable(evt);

            _framesSent++;
        }

        /// <summary>
        /// With no peer it only stops listening, if an endpoint is set, and returns without raising
        /// Stopped. With a peer it closes the peer and then raises Stopped outside the lock.
        /// </summary>
        public void Stop()
        {
            lock (_peerLock)
            {
                if (_peerConnection == null)
                {
                    if (_endpoint != null)
                    {
                        _acceptor.Stop(_endpoint);
                        _endpoint = null;
                    }
                    return;
                }

                _endpoint = null;
                _peerConnection.Close();
                _peerConnection = null;
            }
            Stopped();
        }
    }
}
