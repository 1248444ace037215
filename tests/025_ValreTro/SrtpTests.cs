using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ValreTro.Net.CryptoContext;
using ValreTro.Net.CryptoContext.Ipp;
using ValreTro.Net.Sdp;
using Xunit;

namespace Tests.ValreTro
{
    public class SrtpTests
    {
        private const string Suite = "1 AES_CM_128_HMAC_SHA1_80";

        private static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        // The server's wiring (036 App.xaml.cs): both factories handed to one ContextFinder.
        private static KeyValuePair<IContext, CryptoPolicy> Receive(string crypto, byte[] masterKey, byte[] masterSalt,
            ushort rocTransmissionRate = 0)
        {
            var finder = new ContextFinder(new IContextFactory[] { new Arc4ContextFactory(), new AESCM128HMACSHA80CryptoContextCLIFactory() });
            var media = new MediaDescription();
            media.Attributes["crypto"] = crypto;
            return finder.Create(media, masterKey, masterSalt, rocTransmissionRate);
        }

        private static byte[] Aes128(byte[] key, byte[] block)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                return aes.CreateEncryptor(key, null).TransformFinalBlock(block, 0, 16);
            }
        }

        private static byte[] Tag(byte[] authKey, byte[] message, uint roc)
        {
            var m = message.Concat(new[] { (byte)(roc >> 24), (byte)(roc >> 16), (byte)(roc >> 8), (byte)roc }).ToArray();
            return new HMACSHA1(authKey).ComputeHash(m).Take(10).ToArray();
        }

        private static byte[] RtpPacket(ushort seq, uint ssrc, int payload)
        {
            var p = new byte[12 + payload + 10];
            p[0] = 0x80; p[1] = 96; p[2] = (byte)(seq >> 8); p[3] = (byte)seq;
            p[8] = (byte)(ssrc >> 24); p[9] = (byte)(ssrc >> 16); p[10] = (byte)(ssrc >> 8); p[11] = (byte)ssrc;
            for (int i = 12; i < 12 + payload; i++) p[i] = (byte)(i * 3);
            return p;
        }

        [Fact]
        public void KeyDerivationGivesTheSessionKeysOfRfc3711AppendixB3()
        {
            // B.3: this master key and salt give at index 0 (KDR 0) the cipher key C61E..., the cipher
            // salt 30CB... and the auth key CEBE...; they show through the keystream and the tag.
            var context = Receive(Suite + " inline:x|2^48|0:0", Hex("E1F97A0D3E018BE0D64FA32C06DE4139"),
                Hex("0EC675AD498AFEEBB6960B3AABE6")).Key;
            Assert.IsType<AESCM128HMACSHA80ContextCLI>(context);

            // A zero payload long enough for the block counter to pass 0x00FF.
            var zeros = new byte[0x102 * 16];
            Assert.True(context.Crypt(zeros, 0, zeros.Length, 0, 0));
            foreach (int block in new[] { 0, 1, 2, 0xFF, 0x100, 0x101 })
            {
                var counter = Hex("30CBBC08863D8C85D49DB34A9AE1").Concat(new[] { (byte)(block >> 8), (byte)block }).ToArray();
                Assert.Equal(Aes128(Hex("C61E7A93744F39EE10734AFE3FF7A087"), counter), zeros.Skip(block * 16).Take(16).ToArray());
            }

            var packet = RtpPacket(7, 0, 20);
            Assert.True(context.GenerateAuthTag(packet, 0, 32, 7, 0, true, 7, 32));
            Assert.Equal(Tag(Hex("CEBE321F6FF7716B6FD4AB49AF256A156D38BAA4"), packet.Take(32).ToArray(), 0), packet.Skip(32).ToArray());
        }

        [Fact]
        public void AesCmKeystreamIsThatOfRfc3711AppendixB2()
        {
            // The key derivation PRF is AES-CM under the master key: with B.2's session key as master
            // key and B.2's salt (XOR the auth key label 0x01) as master salt, the 160-bit auth key is
            // the first 20 bytes of the B.2 keystream, E03EAD09... D2351316.
            var context = Receive(Suite, Hex("2B7E151628AED2A6ABF7158809CF4F3C"), Hex("F0F1F2F3F4F5F6F6F8F9FAFBFCFD")).Key;

            var packet = RtpPacket(1, 0x11223344, 30);
            Assert.True(context.GenerateAuthTag(packet, 0, 42, 0x20001, 2, true, 1, 42));
            Assert.Equal(Tag(Hex("E03EAD0935C95E80E166B16DD92B4EB4 D2351316"), packet.Take(42).ToArray(), 2), packet.Skip(42).ToArray());
        }

        [Fact]
        public void PacketProtectedByOneContextIsVerifiedAndDecryptedByAnotherFromItsCryptoLine()
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)(i * 11)).ToArray();
            byte[] salt = Enumerable.Range(1, 14).Select(i => (byte)(i * 7)).ToArray();
            // KDR 16: at index 0x1FFF0 the keys are derived again (r = index / 16), so the receiver
            // must read the sender's KDR from the crypto line.
            var sender = new AESCM128HMACSHA80ContextCLI(null, key, salt, 16, 0, 48);
            var received = Receive(sender.Sdp(), key, salt);
            var receiver = received.Key;
            Assert.True(received.Value.HasAuthenticate() && received.Value.HasSRTPCrypt() && received.Value.HasSRTCPCrypt());

            const ushort seq = 0xFFF0;
            const uint roc = 1;
            ulong index = ((ulong)roc << 16) | seq;
            var plain = RtpPacket(seq, 0xCAFE0001, 40);
            var packet = (byte[])plain.Clone();
            Assert.True(sender.Crypt(packet, 12, 40, index, 0xCAFE0001));
            Assert.True(sender.GenerateAuthTag(packet, 0, 52, index, roc, true, seq, 52));
            Assert.NotEqual(plain.Skip(12).Take(40), packet.Skip(12).Take(40));

            uint receivedRoc = 0;
            Assert.True(receiver.VerifyAuthTag(packet, 0, 52, index, seq, ref receivedRoc, true, 52));
            Assert.Equal(roc, receivedRoc);
            Assert.True(receiver.Crypt(packet, 12, 40, index, 0xCAFE0001));
            Assert.Equal(plain.Take(52), packet.Take(52));

            // Any changed byte of the authenticated portion, or the wrong ROC, fails the check.
            Assert.True(sender.Crypt(packet, 12, 40, index, 0xCAFE0001));
            packet[30] ^= 0x01;
            Assert.False(receiver.VerifyAuthTag(packet, 0, 52, index, seq, ref receivedRoc, true, 52));
            packet[30] ^= 0x01;
            Assert.False(receiver.VerifyAuthTag(packet, 0, 52, seq, seq, ref receivedRoc, true, 52));
        }

        [Fact]
        public void EveryRthPacketCarriesTheRocSoAReceiverWithoutItVerifies()
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] salt = Enumerable.Range(1, 14).Select(i => (byte)(i + 100)).ToArray();
            var sender = new AESCM128HMACSHA80ContextCLI(null, key, salt, 0, 4, 48);
            var receiver = Receive(sender.Sdp(), key, salt, 4).Key;

            // SEQ 8 is a multiple of the rate 4: the tag starts with the sender's ROC (3).
            var packet = RtpPacket(8, 5, 16);
            Assert.True(sender.GenerateAuthTag(packet, 0, 28, (3UL << 16) | 8, 3, true, 8, 28));
            Assert.Equal(new byte[] { 0, 0, 0, 3 }, packet.Skip(28).Take(4));
            uint roc = 0;
            Assert.True(receiver.VerifyAuthTag(packet, 0, 28, 8, 8, ref roc, true, 28));
            Assert.Equal(3u, roc);

            // SEQ 9 is not: the full tag is MAC only and the receiver's own index counts.
            packet = RtpPacket(9, 5, 16);
            Assert.True(sender.GenerateAuthTag(packet, 0, 28, (3UL << 16) | 9, 3, true, 9, 28));
            Assert.False(receiver.VerifyAuthTag(packet, 0, 28, 9, 9, ref roc, true, 28));
            Assert.True(receiver.VerifyAuthTag(packet, 0, 28, (3UL << 16) | 9, 9, ref roc, true, 28));
        }

        [Fact]
        public void SrtcpTagIsVerifiedAndItsIndexReadWithoutTheEFlag()
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)(255 - i)).ToArray();
            byte[] salt = Enumerable.Range(1, 14).Select(i => (byte)(i * 5)).ToArray();
            var sender = new AESCM128HMACSHA80ContextCLI(null, key, salt, 0, 0, 48);
            var receiver = Receive(sender.Sdp(), key, salt).Key;

            // RTCP header and body (24 bytes), then E=1 and SRTCP index 0x12345, then the tag.
            var packet = new byte[24 + 4 + 10];
            for (int i = 0; i < 24; i++) packet[i] = (byte)(i + 1);
            packet[24] = 0x80; packet[25] = 0x01; packet[26] = 0x23; packet[27] = 0x45;
            Assert.True(sender.GenerateAuthTag(packet, 0, 28, 0x12345, 0, false, 0, 28));

            uint index = 0;
            Assert.True(receiver.VerifySrtcpAuthTag(packet, 0, 28, ref index, 28));
            Assert.Equal(0x12345u, index);
            packet[26] ^= 0x10;
            Assert.False(receiver.VerifySrtcpAuthTag(packet, 0, 28, ref index, 28));
        }

        [Fact]
        public void Arc4EncryptsEachPacketOnItsOwnAndTheSameCallDecrypts()
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)(i * 9)).ToArray();
            var sender = new Arc4Context(key);
            var receiver = Receive("1 ARC4", key, new byte[14]).Key;

            var plain = RtpPacket(2, 7, 40);
            var first = (byte[])plain.Clone();
            var second = (byte[])plain.Clone();
            Assert.True(sender.Crypt(first, 12, 40, 1, 7));
            Assert.True(sender.Crypt(second, 12, 40, 2, 7));
            Assert.NotEqual(plain.Skip(12).Take(40), second.Skip(12).Take(40));
            Assert.NotEqual(first.Skip(12).Take(40), second.Skip(12).Take(40));

            // packet 2 decrypts without packet 1
            Assert.True(receiver.Crypt(second, 12, 40, 2, 7));
            Assert.Equal(plain, second);
        }

        [Fact]
        public void CryptoLinePoliciesAndUnknownSuitesPickTheContext()
        {
            var key = new byte[16];
            var salt = new byte[14];
            var arc4 = Receive("1 ARC4 UNENCRYPTED_SRTCP UNAUTHENTICATED_SRTP", key, salt);
            Assert.IsType<Arc4Context>(arc4.Key);
            Assert.True(arc4.Value.HasSRTPCrypt());
            Assert.False(arc4.Value.HasSRTCPCrypt());
            Assert.False(arc4.Value.HasAuthenticate());

            var unknown = Receive("1 F8_128_HMAC_SHA1_80 inline:x", key, salt);
            Assert.IsType<NullContext>(unknown.Key);
            Assert.True(unknown.Value.HasSRTPCrypt());
        }
    }
}
