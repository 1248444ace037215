using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using FENVAVEL.Logging;
using FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// The client side of one RDP session to the presenting PC, run as an input whose frames are the
    /// PC's screen. It drives the PDU classes through the connection sequence with standard RDP
    /// security (X.224, MCS, RSA-encrypted client random, RC4 with MD5/SHA-1 MACs, licensing,
    /// capability exchange, synchronise/control/font list), then a read thread takes the fast-path
    /// and slow-path PDUs: screen updates paint the framebuffer, the static virtual channels go to
    /// their handlers, and a Demand Active re-runs the capability exchange. Mouse and keyboard input
    /// go out as fast-path input events. The RC4 keys are updated after every 4096 PDUs in each
    /// direction.
    /// </summary>
    public class RDPProtocol : InputBase, IRgbInput
    {
        /// <summary>
        /// Server version (server core data) from which the client sends the extended info packet
        /// and the revision 2 bitmap cache capability: RDP 5.0 and later.
        /// </summary>
        public const uint RDPCalrevelClientVersion = 0x00080004;

        private const int KeyUpdateInterval = 4096;
        private const uint ENCRYPTION_METHOD_40BIT = 0x00000001;
        private const uint ENCRYPTION_METHOD_56BIT = 0x00000008;
        private const uint ENCRYPTION_LEVEL_LOW = 1;
        private const uint CHANNEL_FLAG_FIRST = 0x00000001;
        private const uint CHANNEL_FLAG_LAST = 0x00000002;
        private const uint KeyboardLayoutUS = 0x00000409;
        private const ushort MCS_BASE_CHANNEL_ID = 1001;
        private const byte FASTPATH_OUTPUT_ENCRYPTED = 0x2;
        private const byte KBDFLAGS_RELEASE = 0x01;
        private const byte KBDFLAGS_EXTENDED = 0x02;
        private const int ConnectTimeoutMs = 10000;
        private const int ActivationTimeoutMs = 20000;

        private static readonly TraceQueue Log = new TraceQueue("RDPProtocol");

        public event VideoFrameReceivedHandler VideoFrameAvailable;

        /// <summary>
        /// PC audio received on the sound channel, in the form the encoder's reachback audio takes.
        /// </summary>
        public event EventHandler<ReachbackAudioUpdateArgs> ReachbackAudioUpdated;

        private readonly string host;
        private readonly int port;
        private readonly string authString;
        private readonly uint sessionId;
        private int desktopWidth;
        private int desktopHeight;

        private TcpClient client;
        private NetworkStream ns;
        private Thread readThread;
        private volatile bool stopping;
        private volatile bool activated;
        private readonly ManualResetEvent activationDone = new ManualResetEvent(false);
        private readonly object sendLock = new object();

        // MCS and share state
        private uint version;
        private ushort ioChannelId;
        private ushort initiator;
        private ushort userChannelId;
        private ushort serverChannelId;
        private uint shareId;
        private readonly Dictionary<ushort, IStaticVirtualChannel> channels = new Dictionary<ushort, IStaticVirtualChannel>();
        private readonly Dictionary<ushort, MemoryStream> channelChunks = new Dictionary<ushort, MemoryStream>();

        // Standard RDP security state
        private readonly RC4 rc4 = new RC4();
        private uint encryptionMethod;
        private bool serverEncrypts;
        private byte[] serverRandom;
        private byte[] clientRandom;
        private byte[] macKey;
        private byte[] initialEncryptKey;
        private byte[] initialDecryptKey;
        private byte[] encryptKey;
        private byte[] decryptKey;
        private int encryptUseCount;
        private int decryptUseCount;
        private int encryptChecksumCount;
        private int decryptChecksumCount;

        // Screen state
        private RdpFrameBuffer frameBuffer;
        private bool layoutChanged;
        private int sessionBpp = 24;
        private readonly uint[] palette = new uint[256];
        private Response.FastPathPDU fragment;
        private OrderUpdateType.PrimaryOrderCommon primaryOrderCommon;
        private OrderUpdateType.DstBlt dstbltOrder;
        private OrderUpdateType.PatBlt patbltOrder;
        private OrderUpdateType.ScrBlt scrbltOrder;
        private OrderUpdateType.OpaqueRect opaqueRectOrder;
        private OrderUpdateType.MemBlt membltOrder;
        private ushort pointerCacheIndex;
        private readonly Dictionary<int, OrderUpdateType.CacheBitmapRev2> bitmapCache = new Dictionary<int, OrderUpdateType.CacheBitmapRev2>();
        private bool screenPainted;

        // What the framebuffer could not show: compressed bitmaps RdpBitmapCodec cannot read, and
        // orders other than the fills, blits and cached-bitmap copies.
        private long compressedBitmapsNotPainted;
        private long ordersNotPainted;
        private long pdusNotHandled;

        /// <summary>
        /// A session to the RDP listener at host:port with the desktop size the invitation asked for.
        /// The invitation's authentication string and session id travel in the info packet as the
        /// alternate shell and working directory, the places a Remote Assistance ticket uses.
        /// </summary>
        public RDPProtocol(string host, int port, int width, int height, string authString, uint sessionId)
        {
            this.host = host;
            this.port = port;
            this.desktopWidth = width > 0 ? width : 1024;
            this.desktopHeight = height > 0 ? height : 768;
            this.authString = authString ?? string.Empty;
            this.sessionId = sessionId;
            Name = string.Format("{0}:{1}", host, port);
            CompositorSourceType = DecoderSourceType.UncompressedFrames;
            CompositorImageFormat = UbiPixelFormat.BGRA;
        }

        public override bool IsUserInput { get { return false; } }
        // An RDP server sends nothing while its screen is still, so a quiet session is not a frozen one;
        // a lost session is found by its connection.
        protected override bool isStaleDetectionEnabled { get { return false; } }

        #region Connection

        /// <summary>
        /// Connects and runs the connection sequence; returns once the session is active (the font
        /// map has arrived) or has failed.
        /// </summary>
        public override bool Startup()
        {
            try
            {
                stopping = false;
                activationDone.Reset();
                client = new TcpClient();
                client.NoDelay = true;
                if (!client.ConnectAsync(host, port).Wait(ConnectTimeoutMs))
                {
                    throw new IOException(string.Format("No answer from {0}:{1}", host, port));
                }
                ns = client.GetStream();
                ns.ReadTimeout = ActivationTimeoutMs;

                ConnectSequence();

                readThread = new Thread(ReadLoop) { IsBackground = true, Name = "RDPProtocol " + Name };
                readThread.Start();

                if (!activationDone.WaitOne(ActivationTimeoutMs) || !activated)
                {
                    Log.Warn("RDP session to {0} did not become active", Name);
                    Shutdown();
                    return false;
                }
                IsRunning = true;
                IsInitialized = true;
                IsInputConnected = true;
                IsPlaying = true;
                Log.Info("RDP session to {0} active, desktop {1}x{2} at {3} bpp", Name, desktopWidth, desktopHeight, sessionBpp);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(e, "RDP connection to {0} failed", Name);
                Shutdown();
                return false;
            }
        }

        public override void Shutdown()
        {
            stopping = true;
            if (client != null)
            {
                try
                {
                    if (activated)
                    {
                        lock (sendLock)
                        {
                            Send(Request.DisconnectUltimatumPDU.Create().AsBytes());
                        }
                    }
                }
                catch (Exception)
                {
                }
                client.Close();
                client = null;
            }
            if (readThread != null && readThread != Thread.CurrentThread)
            {
                readThread.Join(2000);
            }
            readThread = null;
            activated = false;
            activationDone.Set();
            if (compressedBitmapsNotPainted + ordersNotPainted + pdusNotHandled > 0)
            {
                Log.Info("RDP session to {0}: {1} compressed bitmaps and {2} drawing orders not painted, {3} PDUs not handled",
                    Name, compressedBitmapsNotPainted, ordersNotPainted, pdusNotHandled);
            }
            IsRunning = false;
            IsPlaying = false;
            IsInputConnected = false;
        }

        /// <summary>
        /// From the X.224 connection request to the client info packet; the read thread takes over
        /// from licensing on.
        /// </summary>
        private void ConnectSequence()
        {
            Send(Request.ConnectionRequestPDU.Create().AsBytes());
            Response.ConnectionConfirmPDU confirm = Response.ConnectionConfirmPDU.FromNetworkStream(ns);
            if (confirm == null || confirm.RdpNegFailureCode() != 0)
            {
                throw new IOException("X.224 connection refused" + (confirm != null ? ", failure code " + confirm.RdpNegFailureCode() : string.Empty));
            }
            uint selectedProtocol = confirm.RdpNegReqResponseProtocols();

            Send(Request.ConnectInitialPDU.Create((ushort)desktopHeight, (ushort)desktopWidth, KeyboardLayoutUS, selectedProtocol).AsBytes());
            Response.ConnectionResponsePDU response = Response.ConnectionResponsePDU.FromNetworkStream(ns, selectedProtocol);
            if (response == null)
            {
                throw new IOException("MCS connect response not understood");
            }
            version = response.Version();
            ioChannelId = response.MCSNetChannelId();
            encryptionMethod = response.EncryptionMethod();
            serverEncrypts = response.EncryptionLevel() > ENCRYPTION_LEVEL_LOW;
            serverRandom = response.ServerRandom();
            ProprietaryServerCertificate certificate = response.ServerCertificate();
            // The PDU builders always sign and encrypt, so a session without standard RDP security
            // encryption cannot be driven.
            if (encryptionMethod == 0 || serverRandom == null || certificate == null)
            {
                throw new IOException("The server offers no standard RDP security encryption");
            }

            Send(Request.ErectDomainPDU.Create().AsBytes());
            Send(Request.AttachUserPDU.Create().AsBytes());
            Response.AttachUserConfirmPDU attach = Response.AttachUserConfirmPDU.FromNetworkStream(ns);
            if (attach == null)
            {
                throw new IOException("MCS attach user refused");
            }
            // MCS carries the user id as its offset from 1001 (the initiator fields); the user
            // channel and the share headers use the id itself.
            initiator = attach.Initiator();
            userChannelId = (ushort)(initiator + MCS_BASE_CHANNEL_ID);

            JoinChannel(userChannelId);
            JoinChannel(ioChannelId);
            List<ushort> virtualChannels = response.ChannelIdArray();
            for (int i = 0; i < virtualChannels.Count; i++)
            {
                JoinChannel(virtualChannels[i]);
                // The channels are assigned in the order the connect initial asks for them:
                // rdpdr first, then rdpsnd.
                if (i == 0)
                {
                    channels[virtualChannels[i]] = new RdpdrChannel(this, virtualChannels[i]);
                }
                else if (i == 1)
                {
                    channels[virtualChannels[i]] = new RdpsndChannel(this, virtualChannels[i]);
                }
            }

            Request.SecurityExchangePDU exchange = Request.SecurityExchangePDU.Create(initiator, ioChannelId, certificate);
            Send(exchange.AsBytes());
            clientRandom = exchange.ClientRandom();
            DeriveSessionKeys();

            SendSecure((key, count) =>
            {
                Request.ClientInfoPDU info = Request.ClientInfoPDU.Create(version, rc4, macKey, key, count, initiator, ioChannelId,
                    string.Empty, string.Empty, string.Empty, sessionId.ToString(), authString);
                if (info == null)
                {
                    throw new IOException("Client info does not fit the info packet");
                }
                return info.AsBytes();
            });
        }

        private void JoinChannel(ushort channelId)
        {
            Send(Request.ChannelJoinPDU.Create(initiator, channelId).AsBytes());
            Response.ChannelJoinConfirmPDU join = Response.ChannelJoinConfirmPDU.FromNetworkStream(ns);
            if (join == null)
            {
                throw new IOException(string.Format("MCS channel join {0} refused", channelId));
            }
        }

        /// <summary>
        /// Non-FIPS session keys (MS-RDPBCGR 5.3.5.1): the pre-master secret is the first 24 bytes of
        /// each random; the session key blob is the salted hash of the master secret with 'X', 'YY'
        /// and 'ZZZ'; the MAC key is its first 16 bytes, the client decrypt key the final hash of its second 16
        /// bytes and the client encrypt key that of its third. 40- and 56-bit keys are salted.
        /// </summary>
        private void DeriveSessionKeys()
        {
            byte[] preMasterSecret = new byte[48];
            Array.Copy(clientRandom, 0, preMasterSecret, 0, 24);
            Array.Copy(serverRandom, 0, preMasterSecret, 24, 24);
            byte[] masterSecret;
            NonFIPSHelpers.GenerateMasterSecretABBCCC(serverRandom, clientRandom, preMasterSecret, out masterSecret);
            byte[] sessionKeyBlob = NonFIPSHelpers.SaltedHash3(masterSecret, 'X', clientRandom, serverRandom);

            macKey = Salt(NonFIPSHelpers.Nth128Bits(1, sessionKeyBlob));
            byte[] decrypt;
            NonFIPSHelpers.GenerateMD5163232(sessionKeyBlob, serverRandom, clientRandom, out decrypt);
            byte[] encrypt = NonFIPSHelpers.Md5(NonFIPSHelpers.Nth128Bits(3, sessionKeyBlob), clientRandom, serverRandom);
            initialDecryptKey = decryptKey = Salt(decrypt);
            initialEncryptKey = encryptKey = Salt(encrypt);
        }

        /// <summary>
        /// 40-bit keys are the first 8 bytes with 0xD1269E in front, 56-bit keys 0xD1; 128-bit
        /// keys are used whole.
        /// </summary>
        private byte[] Salt(byte[] key)
        {
            if (encryptionMethod != ENCRYPTION_METHOD_40BIT && encryptionMethod != ENCRYPTION_METHOD_56BIT)
            {
                return key;
            }
            byte[] salted = new byte[8];
            Array.Copy(key, salted, 8);
            salted[0] = 0xD1;
            if (encryptionMethod == ENCRYPTION_METHOD_40BIT)
            {
                salted[1] = 0x26;
                salted[2] = 0x9E;
            }
            return salted;
        }

        /// <summary>
        /// Key update (MS-RDPBCGR 5.3.7.1): a temporary key MD5(initial + pad2 + SHA1(initial + pad1
        /// + current)) encrypted with itself gives the new key; its keystream starts fresh.
        /// </summary>
        private byte[] UpdateKey(byte[] initialKey, byte[] currentKey)
        {
            byte[] sha = NonFIPSHelpers.Sha1(initialKey, NonFIPSHelpers.Pad1, currentKey);
            byte[] md5 = NonFIPSHelpers.Md5(initialKey, NonFIPSHelpers.Pad2, sha);
            byte[] tempKey = new byte[initialKey.Length];
            Array.Copy(md5, tempKey, tempKey.Length);
            return Salt(new RC4().Encrypt(tempKey, tempKey));
        }

        #endregion

        #region Sending

        private void Send(byte[] bytes)
        {
            ns.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Builds and sends one encrypted PDU: the builder gets the current encrypt key and the
        /// encryption count, after the key update that falls due.
        /// </summary>
        private void SendSecure(Func<byte[], int, byte[]> build)
        {
            lock (sendLock)
            {
                if (encryptUseCount >= KeyUpdateInterval)
                {
                    encryptKey = UpdateKey(initialEncryptKey, encryptKey);
                    encryptUseCount = 0;
                }
                byte[] bytes = build(encryptKey, encryptChecksumCount);
                encryptUseCount++;
                encryptChecksumCount++;
                Send(bytes);
            }
        }

        /// <summary>
        /// Sends data on a static virtual channel (one chunk).
        /// </summary>
        public void SendVirtualChannelPDU(byte[] data, ushort channelId)
        {
            SendSecure((key, count) => Request.VirtualChannelPDU.Create(version, userChannelId, shareId, rc4, macKey, key, count,
                initiator, data, channelId).AsBytes());
        }

        public void SendMouseMove(ushort x, ushort y)
        {
            SendMouseEvent(Flags.PTRFLAGS_MOVE, x, y);
        }

        public void SendMouseButton(MouseButtons buttons, bool isPressed, ushort x, ushort y)
        {
            ushort flags = 0;
            if ((buttons & MouseButtons.Left) == MouseButtons.Left)
            {
                flags |= Flags.PTRFLAGS_BUTTON1;
            }
            if ((buttons & MouseButtons.Right) == MouseButtons.Right)
            {
                flags |= Flags.PTRFLAGS_BUTTON2;
            }
            if ((buttons & MouseButtons.Middle) == MouseButtons.Middle)
            {
                flags |= Flags.PTRFLAGS_BUTTON3;
            }
            if (isPressed)
            {
                flags |= Flags.PTRFLAGS_DOWN;
            }
            SendMouseEvent(flags, x, y);
        }

        /// <summary>
        /// Wheel rotation in the 9-bit two's complement the wheel flags carry (negative is towards
        /// the user).
        /// </summary>
        public void SendMouseWheel(int rotation, ushort x, ushort y)
        {
            SendMouseEvent((ushort)(Flags.PTRFLAGS_WHEEL | (rotation & Flags.WheelRotationMask)), x, y);
        }

        /// <summary>
        /// One key press or release by scan code.
        /// </summary>
        public void SendKey(byte scanCode, bool isReleased, bool isExtended = false)
        {
            if (!activated)
            {
                return;
            }
            byte flags = (byte)((isReleased ? KBDFLAGS_RELEASE : 0) | (isExtended ? KBDFLAGS_EXTENDED : 0));
            SendSecure((key, count) => Request.KeyboardEventPDU.Create(rc4, macKey, key, count, flags, scanCode).AsBytes());
        }

        private void SendMouseEvent(ushort pointerFlags, ushort x, ushort y)
        {
            if (!activated)
            {
                return;
            }
            SendSecure((key, count) => Request.MouseEventPDU.Create(rc4, macKey, key, count, pointerFlags, x, y).AsBytes());
        }

        #endregion

        #region Reading

        private void ReadLoop()
        {
            try
            {
                while (!stopping)
                {
                    int first = ns.ReadByte();
                    if (first < 0)
                    {
                        Log.Info("RDP session to {0} closed by the server", Name);
                        break;
                    }
                    if (decryptUseCount >= KeyUpdateInterval)
                    {
                        decryptKey = UpdateKey(initialDecryptKey, decryptKey);
                        decryptUseCount = 0;
                    }
                    if ((first & 0x03) == 0)
                    {
                        ReadFastPath((byte)first);
                    }
                    else if (first == 3)
                    {
                        if (!ReadSlowPath())
                        {
                            break;
                        }
                    }
                    else
                    {
                        Log.Warn("RDP session to {0}: unknown PDU header 0x{1:X2}", Name, first);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!stopping)
                {
                    Log.Warn(e, "RDP session to {0} ended", Name);
                }
            }
            finally
            {
                bool wasActive = activated;
                activated = false;
                activationDone.Set();
                if (wasActive && !stopping)
                {
                    IsRunning = false;
                    IsPlaying = false;
                    IsInputConnected = false;
                }
            }
        }

        /// <returns>false when the server ended the session</returns>
        private bool ReadSlowPath()
        {
            bool isDisconnect = false;
            Response.Response pdu = Response.ResponseFactory.Create(3, ns, ioChannelId, rc4, decryptKey, macKey, decryptChecksumCount, ref isDisconnect);
            if (isDisconnect)
            {
                Log.Info("RDP session to {0}: the server disconnected", Name);
                return false;
            }
            // After the security exchange every server PDU but licensing is encrypted unless the
            // encryption level is low (client to server only).
            if (serverEncrypts && !(pdu is Response.LicenseErrorPDU))
            {
                decryptUseCount++;
                decryptChecksumCount++;
            }
            try
            {
                HandleSlowPath(pdu);
            }
            catch (Exception e)
            {
                Log.Warn(e, "RDP session to {0}: PDU {1} not handled", Name, pdu != null ? pdu.GetType().Name : "?");
                pdusNotHandled++;
            }
            return true;
        }

        private void HandleSlowPath(Response.Response pdu)
        {
            if (pdu == null)
            {
                pdusNotHandled++;
                return;
            }
            if (pdu is Response.VirtualChannelPDU)
            {
                HandleVirtualChannel((Response.VirtualChannelPDU)pdu);
            }
            else if (pdu is Response.LicenseErrorPDU)
            {
                Response.LicenseErrorPDU license = (Response.LicenseErrorPDU)pdu;
                if (license.IsServerLicenseRequest())
                {
                    lock (sendLock)
                    {
                        Send(Request.LicensingPDU.Create(license.CreateClientNewLicenseRequest(), initiator, ioChannelId).AsBytes());
                    }
                }
                else if (!license.IsValidClientResponse())
                {
                    Log.Warn("RDP session to {0}: licensing message not handled", Name);
                }
            }
            else if (pdu is Response.DemandActivePDU)
            {
                HandleDemandActive((Response.DemandActivePDU)pdu);
            }
            else if (pdu is Response.FontMapPDU)
            {
                // The font map ends the connection finalisation: the session is active.
                ns.ReadTimeout = Timeout.Infinite;
                activated = true;
                activationDone.Set();
            }
            else if (pdu is Response.DeactivateALLPDU)
            {
                Log.Info("RDP session to {0} deactivated; waiting for reactivation", Name);
            }
            else if (pdu is Response.SetErrorInfoPDU)
            {
                uint errorInfo = ((Response.SetErrorInfoPDU)pdu).ErrorInfo;
                if (errorInfo != 0)
                {
                    Log.Info("RDP session to {0}: server error info 0x{1:X8}", Name, errorInfo);
                }
            }
        }

        /// <summary>
        /// Capability exchange and connection finalisation (also on reactivation): the confirm
        /// active answers the server's sets, then synchronise, cooperate, request control and the
        /// font list follow.
        /// </summary>
        private void HandleDemandActive(Response.DemandActivePDU demand)
        {
            shareId = demand.ShareId();
            serverChannelId = demand.PDUSource();
            Dictionary<ushort, CapabilitySet> capabilitySets = demand.CapabilitySets();
            CapabilitySet bitmap;
            if (capabilitySets.TryGetValue(CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAP, out bitmap) && bitmap.Data().Length >= 12)
            {
                MemoryStream ms = new MemoryStream(bitmap.Data());
                sessionBpp = LittleEndian.ReadUInt16(ms);
                ms.Position = 8;
                desktopWidth = LittleEndian.ReadUInt16(ms);
                desktopHeight = LittleEndian.ReadUInt16(ms);
            }
            if (frameBuffer == null || frameBuffer.Width != desktopWidth || frameBuffer.Height != desktopHeight)
            {
                RdpFrameBuffer old = frameBuffer;
                frameBuffer = new RdpFrameBuffer(desktopWidth, desktopHeight);
                layoutChanged = true;
                InputResolution = new Size(desktopWidth, desktopHeight);
                if (old != null)
                {
                    old.Dispose();
                }
            }

            // The answer echoes the server's sets, except what depends on this client's decoders:
            // its own order set, and no bitmap codecs, surface commands or frame acknowledgement.
            Dictionary<ushort, CapabilitySet> answer = new Dictionary<ushort, CapabilitySet>(capabilitySets);
            answer[CapabilitySet.CapabilitySetType.CAPSTYPE_ORDER] = CapabilitySetFactory.Create(CapabilitySet.CapabilitySetType.CAPSTYPE_ORDER);
            answer.Remove(CapabilitySet.CapabilitySetType.CAPSTYPE_BITMAP_CODECS);
            answer.Remove(CapabilitySet.CapabilitySetType.CAPSTYPE_SURFACE_COMMANDS);
            answer.Remove(CapabilitySet.CapabilitySetType.CAPSTYPE_FRAME_ACKNOWLEDGE);
            SendSecure((key, count) => Request.ConfirmActivePDU.Create(version, userChannelId, shareId, serverChannelId, answer,
                rc4, macKey, key, count, initiator, ioChannelId).AsBytes());
            SendSecure((key, count) => Request.SynchronizePDU.Create(version, userChannelId, shareId, serverChannelId,
                rc4, macKey, key, count, initiator, ioChannelId).AsBytes());
            SendSecure((key, count) => Request.CooperateControlPDU.Create(version, userChannelId, shareId,
                rc4, macKey, key, count, initiator, ioChannelId).AsBytes());
            SendSecure((key, count) => Request.RequestControlPDU.Create(version, userChannelId, shareId,
                rc4, macKey, key, count, initiator, ioChannelId).AsBytes());
            SendSecure((key, count) => Request.FontListPDU.Create(version, userChannelId, shareId,
                rc4, macKey, key, count, initiator, ioChannelId).AsBytes());
        }

        /// <summary>
        /// Hands channel data to its handler, joining the chunks of a message first.
        /// </summary>
        private void HandleVirtualChannel(Response.VirtualChannelPDU pdu)
        {
            IStaticVirtualChannel channel;
            if (!channels.TryGetValue(pdu.DomainMCSPDUChannelId, out channel))
            {
                pdusNotHandled++;
                return;
            }
            bool first = (pdu.Flags & CHANNEL_FLAG_FIRST) == CHANNEL_FLAG_FIRST;
            bool last = (pdu.Flags & CHANNEL_FLAG_LAST) == CHANNEL_FLAG_LAST;
            if (!(first && last))
            {
                MemoryStream chunks;
                if (first || !channelChunks.TryGetValue(pdu.DomainMCSPDUChannelId, out chunks))
                {
                    chunks = new MemoryStream();
                    channelChunks[pdu.DomainMCSPDUChannelId] = chunks;
                }
                pdu.PduMemoryStream.CopyTo(chunks);
                if (!last)
                {
                    return;
                }
                channelChunks.Remove(pdu.DomainMCSPDUChannelId);
                pdu.PduMemoryStream = new MemoryStream(chunks.ToArray());
            }
            channel.Process(pdu);
        }

        private void ReadFastPath(byte header)
        {
            bool encrypted = ((header >> 6) & FASTPATH_OUTPUT_ENCRYPTED) == FASTPATH_OUTPUT_ENCRYPTED;
            Response.FastPathPDU pdu = Response.FastPathPDU.FromNetworkStream(header, ns, null, rc4, decryptKey, macKey, decryptChecksumCount);
            if (encrypted)
            {
                decryptUseCount++;
                decryptChecksumCount++;
            }
            if (pdu == null)
            {
                pdusNotHandled++;
                return;
            }
            while (pdu.HasMoreData())
            {
                Response.FastPathPDU update = Response.FastPathPDU.ReadHeader(fragment, pdu);
                if (update.IsFragment() && !update.IsLastFragment())
                {
                    // The rest of this PDU is the fragment; the next PDUs complete it.
                    fragment = update;
                    return;
                }
                fragment = null;
                MemoryStream ms = update.FastPathUpdateStream();
                long end = ms.Position + update.UpdateDataSize;
                try
                {
                    HandleFastPathUpdate(update, end);
                }
                catch (Exception e)
                {
                    Log.Debug(e, "RDP session to {0}: fast-path update {1} not handled", Name, update.UpdateCode());
                    pdusNotHandled++;
                }
                ms.Position = end;
            }
            // An orders update cut short by an order that cannot be read leaves what it painted
            // unshown; it goes out here.
            if (screenPainted)
            {
                ProcessUpdateScreen();
            }
        }

        private void HandleFastPathUpdate(Response.FastPathPDU update, long end)
        {
            if (update.Compression() == (byte)Compression.FASTPATH_OUTPUT_COMPRESSION_USED)
            {
                // Bulk compression is not offered in the info packet, so a compressed update is
                // not expected and is skipped.
                pdusNotHandled++;
                return;
            }
            FastPathUpdateType type = FastPathUpdateTypeFactory.Create(update, this, end);
            if (type is PaletteUpdateType)
            {
                ProcessFastPathUpdateType((PaletteUpdateType)type);
            }
        }

        #endregion

        #region Screen updates

        public void ProcessFastPathUpdateType(BitmapUpdateDataType bitmapUpdate)
        {
            if (frameBuffer == null)
            {
                return;
            }
            foreach (BitmapUpdateDataType.UpdateRectangle rectangle in bitmapUpdate.UpdateRectangles)
            {
                byte[] data = Uncompressed(rectangle.IsCompressed, rectangle.BitmapDataStream, rectangle.Width, rectangle.Height, rectangle.BitsPerPixel);
                if (data == null)
                {
                    continue;
                }
                frameBuffer.PaintBitmap(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom,
                    rectangle.Width, rectangle.Height, rectangle.BitsPerPixel, data, palette);
                screenPainted = true;
            }
            ProcessUpdateScreen();
        }

        /// <summary>
        /// A bitmap's pixels in the uncompressed layout, or null (counted) where a compressed
        /// bitmap cannot be decompressed.
        /// </summary>
        private byte[] Uncompressed(bool isCompressed, byte[] data, int width, int height, int bpp)
        {
            if (!isCompressed)
            {
                return data;
            }
            byte[] pixels = RdpBitmapCodec.Decompress(data, width, height, bpp);
            if (pixels == null)
            {
                compressedBitmapsNotPainted++;
            }
            return pixels;
        }

        public void ProcessFastPathUpdateType(PaletteUpdateType paletteUpdate)
        {
            for (int i = 0; i < paletteUpdate.PaletteEntries.Count; i++)
            {
                PaletteEntry entry = paletteUpdate.PaletteEntries[i];
                palette[i] = (uint)((entry.red << 16) | (entry.green << 8) | entry.blue);
            }
        }

        public void ProcessFastPathUpdateType(CachedPointerUpdateType.CachedPointer pointer)
        {
            pointerCacheIndex = pointer.CacheIndex;
        }

        public void ProcessFastPathUpdateType(NewPointerUpdateType.NewPointer pointer)
        {
            pointerCacheIndex = pointer.CacheIndex;
        }

        /// <summary>
        /// Keeps each primary order as the state for the next order of its type and paints what a
        /// plain framebuffer can: solid fills, black/white/inverting blits and screen copies.
        /// Brushes other than solid, other raster operations and the cache orders are counted.
        /// </summary>
        public void ProcessFastPathUpdateType(OrderUpdateType.DrawingOrder order)
        {
            RdpFrameBuffer screen = frameBuffer;
            RdpFrameBuffer.Clip clip = Clip();
            bool painted = false;
            if (order is OrderUpdateType.CacheBitmapRev2)
            {
                OrderUpdateType.CacheBitmapRev2 bitmap = (OrderUpdateType.CacheBitmapRev2)order;
                bitmap.BitmapDataStream = Uncompressed(bitmap.IsCompressed, bitmap.BitmapDataStream, bitmap.BitmapWidth, bitmap.BitmapHeight, bitmap.BitsPerPixel);
                bitmapCache[(bitmap.CacheId << 16) | bitmap.CacheIndex] = bitmap;
                return;
            }
            if (order is OrderUpdateType.OpaqueRect)
            {
                OrderUpdateType.OpaqueRect o = opaqueRectOrder = (OrderUpdateType.OpaqueRect)order;
                if (screen != null)
                {
                    screen.Fill(o.Left, o.Top, o.Width, o.Height, o.Color, sessionBpp, palette, clip);
                    painted = true;
                }
            }
            else if (order is OrderUpdateType.DstBlt)
            {
                OrderUpdateType.DstBlt o = dstbltOrder = (OrderUpdateType.DstBlt)order;
                painted = screen != null && PaintRop(screen, Rop(o.Rop), o.Left, o.Top, o.Width, o.Height, 0, clip);
            }
            else if (order is OrderUpdateType.PatBlt)
            {
                OrderUpdateType.PatBlt o = patbltOrder = (OrderUpdateType.PatBlt)order;
                // Only the solid brush (style 0) paints as a plain fill of the foreground colour.
                painted = screen != null && (o.BrushStyle == 0 || Rop(o.Rop) != 0xF0)
                    && PaintRop(screen, Rop(o.Rop), o.Left, o.Top, o.Width, o.Height, o.ForeColor, clip);
            }
            else if (order is OrderUpdateType.ScrBlt)
            {
                OrderUpdateType.ScrBlt o = scrbltOrder = (OrderUpdateType.ScrBlt)order;
                if (screen != null && Rop(o.Rop) == 0xCC)
                {
                    screen.Copy(o.SrcX, o.SrcY, o.Left, o.Top, o.Width, o.Height, clip);
                    painted = true;
                }
            }
            if (painted)
            {
                screenPainted = true;
            }
            else
            {
                ordersNotPainted++;
            }
        }

        /// <summary>
        /// A MemBlt copies from a cached bitmap; only entries copied with SRCCOPY whose pixels could
        /// be decompressed are painted, the rest are counted.
        /// </summary>
        public void ProcessFastPathUpdateType(OrderUpdateType.MemBlt order, bool allCoordsAreDeltas)
        {
            membltOrder = order;
            OrderUpdateType.CacheBitmapRev2 bitmap;
            RdpFrameBuffer screen = frameBuffer;
            if (screen == null || Rop(order.Rop) != 0xCC || !bitmapCache.TryGetValue((order.CacheId << 16) | order.CacheIndex, out bitmap) || bitmap.BitmapDataStream == null)
            {
                ordersNotPainted++;
                return;
            }
            screen.PaintBitmap(order.Left, order.Top, order.Width, order.Height, order.SrcX, order.SrcY,
                bitmap.BitmapWidth, bitmap.BitmapHeight, bitmap.BitsPerPixel, bitmap.BitmapDataStream, palette, Clip());
            screenPainted = true;
        }

        /// <summary>
        /// The bounds of the current primary order, if it has any.
        /// </summary>
        private RdpFrameBuffer.Clip Clip()
        {
            if (primaryOrderCommon == null || !primaryOrderCommon.HasBounds)
            {
                return null;
            }
            return new RdpFrameBuffer.Clip
            {
                Left = primaryOrderCommon.BoundsLeft,
                Top = primaryOrderCommon.BoundsTop,
                Right = primaryOrderCommon.BoundsRight,
                Bottom = primaryOrderCommon.BoundsBottom
            };
        }

        private static byte Rop(uint rop3Code)
        {
            return (byte)(rop3Code >> 16);
        }

        private bool PaintRop(RdpFrameBuffer screen, byte rop, int left, int top, int width, int height, uint color, RdpFrameBuffer.Clip clip)
        {
            switch (rop)
            {
                case 0x00: // BLACKNESS
                    screen.Fill(left, top, width, height, 0, 24, palette, clip);
                    return true;
                case 0xFF: // WHITENESS
                    screen.Fill(left, top, width, height, 0xFFFFFF, 24, palette, clip);
                    return true;
                case 0x55: // DSTINVERT
                    screen.Invert(left, top, width, height, clip);
                    return true;
                case 0xF0: // PATCOPY
                    screen.Fill(left, top, width, height, color, sessionBpp, palette, clip);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Hands the framebuffer on as a frame.
        /// </summary>
        public void ProcessUpdateScreen()
        {
            RdpFrameBuffer screen = frameBuffer;
            if (screen == null)
            {
                return;
            }
            screenPainted = false;
            bool resetLayout = layoutChanged;
            layoutChanged = false;
            UncompressedVideoFrame frame = new UncompressedVideoFrame(screen.Pointer, UbiPixelFormat.BGRA, screen.Stride, screen.Width, screen.Height);
            VideoFrameAvailable?.Invoke(this, resetLayout, frame);
        }

        public void ProcessUpdateSound(ReachbackAudioUpdateArgs args)
        {
            ReachbackAudioUpdated?.Invoke(this, args);
        }

        #endregion

        #region Primary order state

        public OrderUpdateType.PrimaryOrderCommon PrimaryOrderCommon()
        {
            return primaryOrderCommon;
        }

        public void PrimaryOrderCommon(OrderUpdateType.PrimaryOrderCommon value)
        {
            primaryOrderCommon = value;
        }

        public OrderUpdateType.DstBlt DstbltOrder()
        {
            return dstbltOrder;
        }

        public OrderUpdateType.PatBlt PatbltOrder()
        {
            return patbltOrder;
        }

        public OrderUpdateType.ScrBlt ScrbltOrder()
        {
            return scrbltOrder;
        }

        public OrderUpdateType.OpaqueRect OpaqueRect()
        {
            return opaqueRectOrder;
        }

        public OrderUpdateType.MemBlt MembltOrder()
        {
            return membltOrder;
        }

        #endregion
    }
}
