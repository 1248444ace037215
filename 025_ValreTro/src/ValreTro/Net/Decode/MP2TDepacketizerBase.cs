using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using FENVAVEL.Logging;
using Calrevel.Net.Simplex;
using Calrevel.Net.Simplex.NetworkCommunicationFactory;

namespace ValreTro.Net.Decode
{
    /// <summary>
    /// Receives an MPEG-2 transport stream over UDP (188-byte packets, several to a datagram),
    /// follows the PAT to the first program's PMT and the PMT to the first elementary stream of a
    /// type the subclass asks for, and joins that stream's PES packets. Each PES packet goes to
    /// the subclass with its 90 kHz presentation time stamp once it is whole: when its length is
    /// reached, or, for unbounded video PES packets, when the next one starts.
    /// A keep-alive timer raises KeepAliveExpired for each KeepAliveInterval in which no data came,
    /// and, if RestartOnKeepAliveExpiration is set, opens the socket anew.
    /// </summary>
    public abstract class MP2TDepacketizerBase
    {
        protected readonly TraceQueue Log;

        private const int PacketSize = 188;
        private const byte SyncByte = 0x47;
        private const int PatPid = 0x0000;
        private const int PesHeaderLength = 6;

        private readonly byte[] _streamTypes;
        private readonly object _locker = new object();

        private INetworkListener _listener;
        private IPEndPoint _localEndpoint;
        private System.Threading.Timer _keepAliveTimer;
        private bool _dataReceived;
        private bool _isRunning;

        // Transport stream state
        private int _pmtPid;
        private int _elementaryPid;
        private int _continuityCounter;
        private readonly MemoryStream _pes = new MemoryStream();
        private bool _pesStarted;
        private bool _pesIntact;

        /// <summary>
        /// Seconds without data before KeepAliveExpired is raised.
        /// </summary>
        public int KeepAliveInterval { get; set; }

        public bool RestartOnKeepAliveExpiration { get; set; }

        public event EventHandler KeepAliveExpired = (s, e) => { };

        /// <param name="streamTypes">PMT stream types of the elementary stream to take</param>
        protected MP2TDepacketizerBase(params byte[] streamTypes)
        {
            Log = new TraceQueue(this);
            _streamTypes = streamTypes;
            KeepAliveInterval = 10; // seconds
            RestartOnKeepAliveExpiration = true;
            ResetStream();
        }

        /// <summary>
        /// A whole PES packet of the chosen stream. isComplete is false when transport packets of
        /// it were lost.
        /// </summary>
        protected abstract void OnPesPacket(byte[] payload, long timeStamp, bool isComplete);

        /// <summary>
        /// Listens for the transport stream on the local address and port.
        /// </summary>
        /// <param name="keepAlive">whether to watch for data with the keep-alive timer</param>
        public void Startup(IPAddress address, int port, bool keepAlive)
        {
            Shutdown();

            lock (_locker)
            {
                _localEndpoint = new IPEndPoint(address, port);
                ResetStream();
                StartListener();
                _isRunning = true;
                _dataReceived = false;

                if (keepAlive)
                {
                    var period = KeepAliveInterval * 1000;
                    _keepAliveTimer = new System.Threading.Timer(OnKeepAlive, null, period, period);
                }
            }
            Log.Debug("Listening for an MPEG-2 transport stream on {0}", _localEndpoint);
        }

        public void Shutdown()
        {
            lock (_locker)
            {
                if (!_isRunning)
                {
                    return;
                }
                _isRunning = false;

                // Not waited for: Shutdown may be called from a KeepAliveExpired handler.
                if (_keepAliveTimer != null)
                {
                    _keepAliveTimer.Dispose();
                    _keepAliveTimer = null;
                }

                StopListener();
            }
        }

        private void StartListener()
        {
            _listener = new UdpNetworkCommunicationFactory().CreateNetworkListener(_localEndpoint);
            _listener.Listen(OnDataReceived);
        }

        private void StopListener()
        {
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
        }

        private void OnKeepAlive(object state)
        {
            lock (_locker)
            {
                if (!_isRunning || _dataReceived)
                {
                    _dataReceived = false;
                    return;
                }

                Log.Debug("No data on {0} for {1} s", _localEndpoint, KeepAliveInterval);
                if (RestartOnKeepAliveExpiration)
                {
                    try
                    {
                        StopListener();
                        ResetStream();
                        StartListener();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "Failed to restart listening on {0}", _localEndpoint);
                    }
                }
            }

            KeepAliveExpired(this, EventArgs.Empty);
        }

        private void OnDataReceived(byte[] data, IPEndPoint from, IPEndPoint to)
        {
            var packets = new List<Tuple<byte[], long, bool>>();
            lock (_locker)
            {
                if (!_isRunning)
                {
                    return;
                }
                _dataReceived = true;

                for (int offset = 0; offset + PacketSize <= data.Length; offset += PacketSize)
                {
                    ReadPacket(data, offset, packets);
                }
            }

            // Handed on outside the lock, so a handler may shut this depacketizer down.
            foreach (var packet in packets)
            {
                try
                {
                    OnPesPacket(packet.Item1, packet.Item2, packet.Item3);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Error handing on a PES packet");
                }
            }
        }

        private void ResetStream()
        {
            _pmtPid = -1;
            _elementaryPid = -1;
            _continuityCounter = -1;
            _pesStarted = false;
            _pes.SetLength(0);
        }

        private void ReadPacket(byte[] data, int offset, List<Tuple<byte[], long, bool>> packets)
        {
            if (data[offset] != SyncByte)
            {
                Log.Trace("Transport packet without sync byte dropped");
                return;
            }

            bool payloadUnitStart = (data[offset + 1] & 0x40) != 0;
            int pid = ((data[offset + 1] & 0x1F) << 8) | data[offset + 2];
            int adaptationFieldControl = (data[offset + 3] >> 4) & 0x03;
            int continuityCounter = data[offset + 3] & 0x0F;

            int start = offset + 4;
            int end = offset + PacketSize;
            if ((adaptationFieldControl & 0x02) != 0)
            {
                start += 1 + data[start];
            }
            if ((adaptationFieldControl & 0x01) == 0 || start >= end)
            {
                return; // no payload
            }

            if (pid == PatPid)
            {
                if (payloadUnitStart)
                {
                    ReadPat(data, start + 1 + data[start], end);
                }
            }
            else if (pid == _pmtPid)
            {
                if (payloadUnitStart)
                {
                    ReadPmt(data, start + 1 + data[start], end, packets);
                }
            }
            else if (pid == _elementaryPid)
            {
                AddPesData(payloadUnitStart, continuityCounter, data, start, end, packets);
            }
        }

        /// <summary>
        /// Takes the PMT PID of the first program in the PAT section at start.
        /// </summary>
        private void ReadPat(byte[] data, int start, int end)
        {
            int sectionEnd = Math.Min(end, start + 3 + (((data[start + 1] & 0x0F) << 8) | data[start + 2]) - 4);
            for (int entry = start + 8; entry + 4 <= sectionEnd; entry += 4)
            {
                int programNumber = (data[entry] << 8) | data[entry + 1];
                if (programNumber == 0)
                {
                    continue; // network information
                }

                int pmtPid = ((data[entry + 2] & 0x1F) << 8) | data[entry + 3];
                if (pmtPid != _pmtPid)
                {
                    Log.Debug("Program {0} has its PMT on PID {1}", programNumber, pmtPid);
                    _pmtPid = pmtPid;
                    _elementaryPid = -1;
                }
                return;
            }
        }

        /// <summary>
        /// Takes the PID of the first elementary stream of a wanted type in the PMT section at start.
        /// </summary>
        private void ReadPmt(byte[] data, int start, int end, List<Tuple<byte[], long, bool>> packets)
        {
            int sectionEnd = Math.Min(end, start + 3 + (((data[start + 1] & 0x0F) << 8) | data[start + 2]) - 4);
            int programInfoLength = ((data[start + 10] & 0x0F) << 8) | data[start + 11];
            for (int entry = start + 12 + programInfoLength; entry + 5 <= sectionEnd;
                 entry += 5 + (((data[entry + 3] & 0x0F) << 8) | data[entry + 4]))
            {
                if (!_streamTypes.Contains(data[entry]))
                {
                    continue;
                }

                int elementaryPid = ((data[entry + 1] & 0x1F) << 8) | data[entry + 2];
                if (elementaryPid != _elementaryPid)
                {
                    Log.Debug("Taking stream type 0x{0:X2} on PID {1}", data[entry], elementaryPid);
                    CompletePes(packets);
                    _elementaryPid = elementaryPid;
                    _continuityCounter = -1;
                }
                return;
            }
        }

        private void AddPesData(bool payloadUnitStart, int continuityCounter, byte[] data, int start, int end,
                                List<Tuple<byte[], long, bool>> packets)
        {
            bool lost = _continuityCounter >= 0 && continuityCounter != ((_continuityCounter + 1) & 0x0F);
            _continuityCounter = continuityCounter;

            if (payloadUnitStart)
            {
                CompletePes(packets);
                _pes.SetLength(0);
                _pesStarted = true;
                _pesIntact = true;
            }
            else if (!_pesStarted)
            {
                return; // joined in the middle of a PES packet
            }
            else if (lost)
            {
                _pesIntact = false;
            }

            _pes.Write(data, start, end - start);

            int length = PesPacketLength();
            if (length > 0 && _pes.Length >= PesHeaderLength + length)
            {
                CompletePes(packets);
            }
        }

        /// <summary>
        /// PES_packet_length of the PES packet being joined; 0 when unbounded or not yet known.
        /// </summary>
        private int PesPacketLength()
        {
            if (_pes.Length < PesHeaderLength)
            {
                return 0;
            }
            var pes = _pes.GetBuffer();
            return (pes[4] << 8) | pes[5];
        }

        private void CompletePes(List<Tuple<byte[], long, bool>> packets)
        {
            if (!_pesStarted)
            {
                return;
            }
            _pesStarted = false;

            var pes = _pes.GetBuffer();
            int pesEnd = (int)_pes.Length;
            if (pesEnd < 9 || pes[0] != 0 || pes[1] != 0 || pes[2] != 1)
            {
                Log.Trace("PES packet without start code dropped");
                return;
            }

            int length = PesPacketLength();
            if (length > 0)
            {
                pesEnd = Math.Min(pesEnd, PesHeaderLength + length);
            }

            long timeStamp = 0;
            if ((pes[7] & 0x80) != 0 && pesEnd >= 14)
            {
                timeStamp = ((long)((pes[9] >> 1) & 0x07) << 30) | ((long)pes[10] << 22) | ((long)(pes[11] >> 1) << 15) |
                            ((long)pes[12] << 7) | ((long)pes[13] >> 1);
            }

            int payloadStart = 9 + pes[8];
            if (payloadStart >= pesEnd)
            {
                return;
            }

            var payload = new byte[pesEnd - payloadStart];
            Array.Copy(pes, payloadStart, payload, 0, payload.Length);
            packets.Add(Tuple.Create(payload, timeStamp, _pesIntact));
        }
    }
}
