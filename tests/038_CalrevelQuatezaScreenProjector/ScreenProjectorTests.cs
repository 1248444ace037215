using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calrevel.Net;
using Calrevel.Net.Connector;
using Calrevel.Net.Endpoint;
using Calrevel.Net.Framing.FramerFactory;
using Calrevel.Net.PeerConnection;
using Calrevel.Quateza.ScreenProjector;
using FENVAVEL.Inputs;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Ubi.Net.Decode;
using Xunit;

namespace Tests.ScreenProjector
{
    /// <summary>
    /// The provider listens on its own fixed ports (TCP and UDP 50150, video from 50152, audio one
    /// above), as the server runs it.
    /// </summary>
    public class ScreenProjectorTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
        private const int MessagePort = 50150;

        /// <summary>
        /// Takes "ENC:" and the password as the encrypted form of a password.
        /// </summary>
        private class Security : ISecurity
        {
            public event Action<SecuritySessionState> SecurityStatusChanged = s => { };
            public event Action SecuritySettingsChanged = () => { };
            public event Action PasswordChanged = () => { };
            public string Password = "secret";
            public bool ValidateEncryptedPassword(string encryptedPassword, SecuritySessionType sessionType)
            {
                return encryptedPassword == "ENC:" + Password && sessionType == SecuritySessionType.ViewOnly;
            }
            public string StartSecureSession() { throw new NotImplementedException(); }
            public bool SetIxrinixPassword(string password, int duration) { throw new NotImplementedException(); }
            public bool EndSecureSession() { throw new NotImplementedException(); }
            public void EndSecuritySession(SecuritySessionState state) { throw new NotImplementedException(); }
            public bool ValidatePassword(string password, SecuritySessionType sessionType) { throw new NotImplementedException(); }
            public void IxrinixIsIdle() { throw new NotImplementedException(); }
            public string GetIxrinixPassword() { throw new NotImplementedException(); }
            public string GetEncryptedIxrinixPassword() { throw new NotImplementedException(); }
            public int GetSecurityTimeLeft() { throw new NotImplementedException(); }
            public SecuritySettings GetSecuritySettings() { throw new NotImplementedException(); }
            public bool SetSecuritySettings(SecuritySettings settings) { throw new NotImplementedException(); }
            public string GenerateMeetingPassword() { throw new NotImplementedException(); }
        }

        /// <summary>
        /// A client of the admission protocol (or of the H.264 TCP stream): framed text both ways.
        /// </summary>
        private class Client : IDisposable
        {
            private readonly IPeerConnection _peer;
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

            public Client(int port)
            {
                var connected = new BlockingCollection<IPeerConnection>();
                new TcpConnector(new TcpPeerConnectionFactory(new LengthPrefixFramerFactory()))
                    .Connect(new TcpEndpoint(new IPEndPoint(IPAddress.Loopback, port)), (r, p) => connected.Add(p));
                Assert.True(connected.TryTake(out _peer, Wait));
                Assert.NotNull(_peer);
                _peer.DataReceived += (p, d) => Received.Add(Encoding.UTF8.GetString(d));
                _peer.Start();
            }

            public void Send(string text) { _peer.SendData(Encoding.UTF8.GetBytes(text)); }
            public void Send(byte[] data) { _peer.SendData(data); }

            public string Next()
            {
                Assert.True(Received.TryTake(out var text, Wait), "no message came");
                return text;
            }

            /// <summary>
            /// Asks to present and returns the response's fields.
            /// </summary>
            public string[] Request(string id, string password, string source = "Mpeg2Ts", bool audio = false, string version = "3.0")
            {
                Send(string.Format("ConnectionRequest,{0},ENC:{1},{2},{3},{4},Laptop, 2nd floor,", id, password, version, source, audio));
                return Next().Split(',');
            }

            public void Dispose() { _peer.Close(); }
        }

        private static ScreenProjectorInputProvider StartProvider(int maxInputs = 5)
        {
            var provider = new ScreenProjectorInputProvider(new Security(), maxInputs) { AllowNewInputs = true };
            provider.SetName("Room 1");
            provider.SetPassword("secret");
            Assert.True(provider.Startup());
            return provider;
        }

        [Fact]
        public void ClientsAreAdmittedByPasswordVersionAndLimit()
        {
            var provider = StartProvider(maxInputs: 1);
            try
            {
                using (var client = new Client(MessagePort))
                {
                    Assert.Equal(new[] { "ConnectionResponse", "C1", "IncorrectPassword", "0", "SPP_4_5_H264", "0", "Room 1", "" }, client.Request("C1", "wrong"));
                    Assert.Equal("IncompatibleVersion", client.Request("C1", "secret", version: "2.0")[2]);
                    Assert.Empty(provider.GetCurrentInputs());

                    var accepted = client.Request("C1", "secret");
                    Assert.Equal("Accepted", accepted[2]);
                    Assert.Equal(50152, int.Parse(accepted[3]));
                    var input = Assert.Single(provider.GetCurrentInputs());
                    Assert.Equal("Laptop, 2nd floor", input.Name);

                    Assert.Equal("ServerBusy", client.Request("C2", "secret")[2]);
                    Assert.Single(provider.GetCurrentInputs());
                }
            }
            finally { provider.Shutdown(); }
        }

        [Fact]
        public void LegacyClientIsToldItsVersionIsIncompatible()
        {
            var provider = StartProvider();
            try
            {
                using (var replies = new UdpClient(new IPEndPoint(IPAddress.Loopback, MessagePort + 1)))
                using (var legacy = new UdpClient())
                {
                    legacy.Send(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(IPAddress.Loopback, MessagePort));
                    replies.Client.ReceiveTimeout = 5000;
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal("ConnectionResponse,A,IncompatibleVersion,", Encoding.ASCII.GetString(replies.Receive(ref from)));
                }
            }
            finally { provider.Shutdown(); }
        }

        [Fact]
        public void H264OverTcpComesOutAsFramesUntilTheClientTerminates()
        {
            var provider = StartProvider();
            var added = new BlockingCollection<IInput>();
            var removed = new BlockingCollection<IInput>();
            provider.InputAdded += (s, i) => added.Add(i);
            provider.InputRemoved += (s, i) => removed.Add(i);
            try
            {
                using (var client = new Client(MessagePort))
                {
                    var response = client.Request("C1", "secret", "H264Tcp");
                    Assert.Equal("Accepted", response[2]);
                    var input = (IH264Input)provider.GetCurrentInputs().Single();
                    var frames = new BlockingCollection<H264Frame>();
                    input.MediaEvent += e => { if (e.mediaData is H264Frame f) frames.Add(f); };

                    using (var video = new Client(int.Parse(response[3])))
                    {
                        Assert.Equal("ID1,ChangeVersionTo,2", video.Next());
                        video.Send("MessageFollows,ID1,Success,2");
                        Assert.Equal("ID1,Success,", video.Next());

                        var au = new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21 };
                        video.Send(BitConverter.GetBytes(123456789L).Concat(au).ToArray());
                        Assert.True(frames.TryTake(out var frame, Wait));
                        Assert.Equal(au, frame.Media);
                        Assert.Equal(123456789L, frame.TimeStamp);
                        Assert.True(added.TryTake(out var addedInput, Wait));
                        Assert.Same(input, addedInput);

                        client.Send("ConnectionTerminated,C1,");
                        Assert.True(removed.TryTake(out var removedInput, Wait));
                        Assert.Same(input, removedInput);
                        Assert.Equal("ConnectionTerminated,C1,", client.Next());
                        Assert.Empty(provider.GetCurrentInputs());
                    }
                }
            }
            finally { provider.Shutdown(); }
        }

        [Fact]
        public void Mpeg2TsOverUdpComesOutAsFramesAndAudioWithTheirTimeStamps()
        {
            var provider = StartProvider();
            try
            {
                using (var client = new Client(MessagePort))
                using (var udp = new UdpClient())
                {
                    var response = client.Request("C1", "secret", "Mpeg2Ts", audio: true);
                    Assert.Equal("Accepted", response[2]);
                    var videoPort = int.Parse(response[3]);
                    var input = (IH264Input)provider.GetCurrentInputs().Single();
                    input.EnableAudio(true);
                    var frames = new BlockingCollection<H264Frame>();
                    var audio = new BlockingCollection<AudioPacket>();
                    input.MediaEvent += e =>
                    {
                        if (e.mediaData is H264Frame f) frames.Add(f);
                        if (e.mediaData is AudioPacket a) audio.Add(a);
                    };

                    // 33-bit time stamps above 2^32
                    const long pts = 0x123456789L;
                    var aus = Enumerable.Range(0, 3).Select(i => Au(400 + i)).ToArray();
                    var ts = new TransportStream();
                    var stream = ts.Pat().Concat(ts.Pmt());
                    for (int i = 0; i < aus.Length; i++)
                    {
                        stream = stream.Concat(ts.Pes(VideoPid, 0xE0, pts + i * 3003, aus[i], bounded: false));
                    }
                    // two AAC frames at 48 kHz in one PES packet
                    var adts = Adts(20).Concat(Adts(30)).ToArray();
                    stream = stream.Concat(ts.Pes(AudioPid, 0xC0, pts, adts, bounded: true));

                    // both ports get the whole multiplex, seven transport packets to a datagram
                    foreach (var datagram in stream.Select((p, i) => new { p, i }).GroupBy(x => x.i / 7, x => x.p))
                    {
                        var data = datagram.SelectMany(p => p).ToArray();
                        udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, videoPort));
                        udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, videoPort + 1));
                        Thread.Sleep(5);
                    }

                    // an unbounded video PES packet ends when the next starts: the last stays pending
                    for (int i = 0; i < aus.Length - 1; i++)
                    {
                        Assert.True(frames.TryTake(out var frame, Wait));
                        Assert.Equal(aus[i], frame.Media);
                        Assert.Equal(pts + i * 3003, frame.TimeStamp);
                        Assert.True(frame.IsDataComplete);
                        Assert.Equal(i == 0, frame.ContainsNewSettings);
                    }

                    Assert.True(audio.TryTake(out var first, Wait));
                    Assert.True(audio.TryTake(out var second, Wait));
                    Assert.Equal(Adts(20), first.Media);
                    Assert.Equal(Adts(30), second.Media);
                    Assert.Equal(AudioPacket.AudioFormat.MP2H_AAC, first.Format);
                    // the input turns 90 kHz into microseconds; 1024 samples at 48 kHz are 1920 ticks
                    Assert.Equal(pts * 1000000 / 90000, first.TimeStamp);
                    Assert.Equal((pts + 1920) * 1000000 / 90000, second.TimeStamp);
                }
            }
            finally { provider.Shutdown(); }
        }

        [Fact]
        public void ClientIsKeptWhileItSendsAliveRequestsAndDroppedWhenItStops()
        {
            var provider = StartProvider();
            var removed = new BlockingCollection<IInput>();
            provider.InputRemoved += (s, i) => removed.Add(i);
            try
            {
                using (var client = new Client(MessagePort))
                {
                    Assert.Equal("Accepted", client.Request("C1", "secret")[2]);
                    var input = provider.GetCurrentInputs().Single();

                    // past the 10 s limit while asking every 4 s
                    for (int i = 0; i < 3; i++)
                    {
                        Thread.Sleep(4000);
                        client.Send("ConnectionAliveRequest,C1,");
                        Assert.Equal("ConnectionAlive,C1,", client.Next());
                    }
                    Assert.False(removed.TryTake(out _, TimeSpan.FromSeconds(1)));
                    Assert.Same(input, provider.GetCurrentInputs().Single());

                    Assert.True(removed.TryTake(out var removedInput, TimeSpan.FromSeconds(12)));
                    Assert.Same(input, removedInput);
                    Assert.Equal("ConnectionTerminated,C1,", client.Next());
                }
            }
            finally { provider.Shutdown(); }
        }

        [Fact]
        public void TransportStreamKeepAliveExpiresOnlyWithoutData()
        {
            var endpoint = FreeUdpEndpoint();
            var depacketizer = new MP2TH264Depacketizer(false) { KeepAliveInterval = 1 };
            var expired = new BlockingCollection<DateTime>();
            depacketizer.KeepAliveExpired += (s, e) => expired.Add(DateTime.Now);
            depacketizer.Startup(endpoint.Address, endpoint.Port, true);
            try
            {
                using (var udp = new UdpClient())
                {
                    var pat = new TransportStream().Pat().First();
                    for (int i = 0; i < 10; i++)
                    {
                        udp.Send(pat, pat.Length, endpoint);
                        Thread.Sleep(250);
                    }
                    Assert.Empty(expired);
                    Assert.True(expired.TryTake(out _, TimeSpan.FromSeconds(3)));
                    Assert.True(expired.TryTake(out _, TimeSpan.FromSeconds(2)), "expiry repeats while no data comes");
                }
            }
            finally { depacketizer.Shutdown(); }
        }

        #region Stream making

        private const int PmtPid = 0x1000;
        private const int VideoPid = 0x100;
        private const int AudioPid = 0x101;

        private static IPEndPoint FreeUdpEndpoint()
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return (IPEndPoint)s.LocalEndPoint;
            }
        }

        /// <summary>
        /// An H.264 IDR slice NAL unit in Annex B form, no zero bytes after the start code.
        /// </summary>
        private static byte[] Au(int length)
        {
            return new byte[] { 0, 0, 0, 1, 0x65 }.Concat(Enumerable.Range(0, length).Select(i => (byte)(i % 250 + 1))).ToArray();
        }

        /// <summary>
        /// An ADTS AAC-LC frame, 48 kHz stereo, one raw data block.
        /// </summary>
        private static byte[] Adts(int payloadLength)
        {
            int length = 7 + payloadLength;
            var header = new byte[] { 0xFF, 0xF1, (1 << 6) | (3 << 2) | 0, (byte)((2 << 6) | (length >> 11)), (byte)(length >> 3), (byte)(((length & 7) << 5) | 0x1F), 0xFC };
            return header.Concat(Enumerable.Repeat((byte)payloadLength, payloadLength)).ToArray();
        }

        /// <summary>
        /// Makes 188-byte transport packets with per-PID continuity counters.
        /// </summary>
        private class TransportStream
        {
            private readonly Dictionary<int, int> _counters = new Dictionary<int, int>();

            public IEnumerable<byte[]> Pat()
            {
                return Section(0, new byte[] { 0x00, 0xB0, 0, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, (byte)(0xE0 | (PmtPid >> 8)), PmtPid & 0xFF });
            }

            public IEnumerable<byte[]> Pmt()
            {
                return Section(PmtPid, new byte[]
                {
                    0x02, 0xB0, 0, 0x00, 0x01, 0xC1, 0x00, 0x00, 0xE1, 0x00, 0xF0, 0x00,
                    0x1B, 0xE1, 0x00, 0xF0, 0x00,
                    0x0F, 0xE1, 0x01, 0xF0, 0x00
                });
            }

            private IEnumerable<byte[]> Section(int pid, byte[] section)
            {
                section[2] = (byte)(section.Length + 4 - 3);
                var crc = Crc32Mpeg2(section);
                var payload = new byte[] { 0 }.Concat(section).Concat(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
                return Packets(pid, payload.Concat(Enumerable.Repeat((byte)0xFF, 184)).Take(184).ToArray());
            }

            public IEnumerable<byte[]> Pes(int pid, byte streamId, long pts, byte[] payload, bool bounded)
            {
                int length = bounded ? 3 + 5 + payload.Length : 0;
                var header = new byte[]
                {
                    0, 0, 1, streamId, (byte)(length >> 8), (byte)length, 0x80, 0x80, 5,
                    (byte)(0x21 | ((pts >> 29) & 0x0E)), (byte)(pts >> 22), (byte)(0x01 | ((pts >> 14) & 0xFE)), (byte)(pts >> 7), (byte)(0x01 | ((pts << 1) & 0xFE))
                };
                return Packets(pid, header.Concat(payload).ToArray());
            }

            /// <summary>
            /// The payload in 184-byte pieces; the last is padded by adaptation field stuffing.
            /// </summary>
            private IEnumerable<byte[]> Packets(int pid, byte[] payload)
            {
                var packets = new List<byte[]>();
                for (int offset = 0; offset < payload.Length; offset += 184)
                {
                    int counter;
                    _counters.TryGetValue(pid, out counter);
                    _counters[pid] = (counter + 1) & 0x0F;

                    int chunk = Math.Min(184, payload.Length - offset);
                    var packet = new List<byte> { 0x47, (byte)((offset == 0 ? 0x40 : 0) | (pid >> 8)), (byte)pid };
                    if (chunk == 184)
                    {
                        packet.Add((byte)(0x10 | counter));
                    }
                    else
                    {
                        int adaptationLength = 183 - chunk;
                        packet.Add((byte)(0x30 | counter));
                        packet.Add((byte)adaptationLength);
                        if (adaptationLength > 0)
                        {
                            packet.Add(0x00);
                            packet.AddRange(Enumerable.Repeat((byte)0xFF, adaptationLength - 1));
                        }
                    }
                    packet.AddRange(payload.Skip(offset).Take(chunk));
                    packets.Add(packet.ToArray());
                }
                return packets;
            }

            private static uint Crc32Mpeg2(byte[] data)
            {
                uint crc = 0xFFFFFFFF;
                foreach (var b in data)
                {
                    crc ^= (uint)b << 24;
                    for (int i = 0; i < 8; i++)
                    {
                        crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                    }
                }
                return crc;
            }
        }

        #endregion
    }
}
