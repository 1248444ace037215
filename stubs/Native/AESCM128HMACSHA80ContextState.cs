// Stand-in for the working part of the native SRTP cipher AESCM128HMACSHA80ContextImpl (035's
// native side): RFC 3711 AES-CM-128 encryption and HMAC-SHA1-80 authentication in C#.
//  - key derivation (RFC 3711 4.3): the AES-CM PRF keyed with the master key over
//    (master salt XOR label || index DIV KDR), labels 0x00-0x02 for SRTP, 0x03-0x05 for SRTCP;
//  - AES-CM keystream (4.1.1): AES-ECB of IV = salt * 2^16 XOR SSRC * 2^64 XOR index * 2^16, plus
//    the block counter;
//  - HMAC-SHA1 tag (4.2.1) over the authenticated portion followed by the ROC, cut to the tag size;
//    every R-th packet (R = ROC transmission rate, SEQ mod R = 0) carries the ROC in front of a
//    shorter MAC (RFC 4771);
//  - SRTCP (3.4): the authenticated portion ends in the E flag and the 31-bit SRTCP index.
// The protocol type given at startup picks the label set of all the context's keys.
using System;
using System.Security.Cryptography;

internal sealed unsafe class AESCM128HMACSHA80ContextState : IDisposable
{
    private const int BlockSize = 16;
    private const int RocSize = 4;
    private const byte SrtpEncryptionLabel = 0x00;
    private const byte SrtcpEncryptionLabel = 0x03;

    private readonly byte[] _masterKey;
    private readonly byte[] _masterSalt;
    private readonly int _authKeySize;
    private readonly int _tagSize;
    private readonly ushort _rocTransmissionRate;
    private readonly uint _keyDerivationRate;
    private readonly SessionKeys _keys;

    public AESCM128HMACSHA80ContextState(byte[] masterKey, byte[] masterSalt, int authKeySize, int tagSize,
        int secureProtocolType, ushort rocTransmissionRate, uint keyDerivationRate)
    {
        _masterKey = masterKey;
        _masterSalt = masterSalt;
        _authKeySize = authKeySize;
        _tagSize = tagSize;
        _rocTransmissionRate = rocTransmissionRate;
        _keyDerivationRate = keyDerivationRate;

        // Type 0 is SRTP; the control protocol takes the SRTCP labels.
        _keys = new SessionKeys(this, secureProtocolType == 0 ? SrtpEncryptionLabel : SrtcpEncryptionLabel);
        _keys.For(0);
    }

    /// <summary>
    /// XORs the AES-CM keystream of (SSRC, index) over length bytes (encrypts and decrypts).
    /// </summary>
    public bool Crypt(byte* data, int length, ulong packetIndex, uint ssrc)
    {
        SessionKeys keys = _keys.For(packetIndex);

        byte[] iv = new byte[BlockSize];
        Array.Copy(keys.Salt, iv, keys.Salt.Length);
        for (int i = 0; i < 4; i++)
        {
            iv[4 + i] ^= (byte)(ssrc >> (24 - 8 * i));
        }
        for (int i = 0; i < 6; i++)
        {
            iv[8 + i] ^= (byte)(packetIndex >> (40 - 8 * i));
        }

        KeyStreamXor(keys.Cipher, iv, data, length);
        return true;
    }

    public bool GenerateAuthTag(byte* data, int count, ulong packetIndex, uint roc, bool useRoc, ushort seqNo,
        byte* tag)
    {
        byte[] mac = Mac(_keys.For(packetIndex), data, count, roc, useRoc);

        int at = 0;
        if (CarriesRoc(useRoc, seqNo))
        {
            WriteUInt32(tag, roc);
            at = RocSize;
        }
        for (int i = at; i < _tagSize; i++)
        {
            tag[i] = mac[i - at];
        }
        return true;
    }

    public bool VerifyAuthTag(byte* data, int count, ulong packetIndex, ushort seqNo, uint* roc, bool useRoc,
        byte* tag)
    {
        int at = 0;
        if (CarriesRoc(useRoc, seqNo))
        {
            // The sender's ROC travels in the tag; the keys are those of the index it gives.
            *roc = ReadUInt32(tag);
            packetIndex = ((ulong)*roc << 16) | seqNo;
            at = RocSize;
        }
        else
        {
            *roc = (uint)(packetIndex >> 16);
        }

        byte[] mac = Mac(_keys.For(packetIndex), data, count, *roc, useRoc);
        return Equal(mac, tag + at, _tagSize - at);
    }

    public bool VerifySrtcpAuthTag(byte* data, int count, uint* srtcpIndex, byte* tag)
    {
        // The last word of the authenticated portion is E (top bit) and the SRTCP index.
        *srtcpIndex = ReadUInt32(data + count - RocSize) & 0x7FFFFFFF;

        byte[] mac = Mac(_keys.For(*srtcpIndex), data, count, 0, false);
        return Equal(mac, tag, _tagSize);
    }

    public void Dispose()
    {
        _keys.Dispose();
    }

    private bool CarriesRoc(bool useRoc, ushort seqNo)
    {
        return useRoc && _rocTransmissionRate != 0 && seqNo % _rocTransmissionRate == 0;
    }

    private static byte[] Mac(SessionKeys keys, byte* data, int count, uint roc, bool useRoc)
    {
        byte[] m = new byte[count + (useRoc ? RocSize : 0)];
        for (int i = 0; i < count; i++)
        {
            m[i] = data[i];
        }
        if (useRoc)
        {
            fixed (byte* p = &m[count])
            {
                WriteUInt32(p, roc);
            }
        }
        return keys.Auth.ComputeHash(m);
    }

    private static bool Equal(byte[] mac, byte* tag, int length)
    {
        int diff = 0;
        for (int i = 0; i < length; i++)
        {
            diff |= mac[i] ^ tag[i];
        }
        return diff == 0;
    }

    /// <summary>
    /// AES in counter mode: block j of the keystream is AES(iv + j); iv ends in two zero bytes.
    /// </summary>
    private static void KeyStreamXor(ICryptoTransform cipher, byte[] iv, byte* data, int length)
    {
        byte[] keyStream = new byte[BlockSize];
        for (int block = 0; block * BlockSize < length; block++)
        {
            iv[14] = (byte)(block >> 8);
            iv[15] = (byte)block;
            cipher.TransformBlock(iv, 0, BlockSize, keyStream, 0);

            int n = Math.Min(BlockSize, length - block * BlockSize);
            for (int i = 0; i < n; i++)
            {
                data[block * BlockSize + i] ^= keyStream[i];
            }
        }
    }

    private static ICryptoTransform CreateCipher(byte[] key)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            return aes.CreateEncryptor(key, null);
        }
    }

    /// <summary>
    /// The key derivation PRF: length bytes of AES-CM keystream under the master key, IV = x * 2^16
    /// with x = master salt XOR (label || r) (RFC 3711 4.3.1).
    /// </summary>
    private byte[] Derive(ICryptoTransform master, byte label, ulong r, int length)
    {
        byte[] iv = new byte[BlockSize];
        Array.Copy(_masterSalt, iv, _masterSalt.Length);
        iv[7] ^= label;
        for (int i = 0; i < 6; i++)
        {
            iv[8 + i] ^= (byte)(r >> (40 - 8 * i));
        }

        byte[] result = new byte[length];
        fixed (byte* p = result)
        {
            KeyStreamXor(master, iv, p, length);
        }
        return result;
    }

    private static void WriteUInt32(byte* p, uint value)
    {
        p[0] = (byte)(value >> 24);
        p[1] = (byte)(value >> 16);
        p[2] = (byte)(value >> 8);
        p[3] = (byte)value;
    }

    private static uint ReadUInt32(byte* p)
    {
        return ((uint)p[0] << 24) | ((uint)p[1] << 16) | ((uint)p[2] << 8) | p[3];
    }

    /// <summary>
    /// Encryption key, salt and authentication key of one label set (encryption label, +1
    /// authentication, +2 salt), derived again whenever index DIV KDR changes.
    /// </summary>
    private sealed class SessionKeys : IDisposable
    {
        private readonly AESCM128HMACSHA80ContextState _owner;
        private readonly byte _encryptionLabel;
        private bool _derived;
        private ulong _r;

        public ICryptoTransform Cipher;
        public byte[] Salt;
        public HMACSHA1 Auth;

        public SessionKeys(AESCM128HMACSHA80ContextState owner, byte encryptionLabel)
        {
            _owner = owner;
            _encryptionLabel = encryptionLabel;
        }

        public SessionKeys For(ulong index)
        {
            // A key derivation rate of 0 derives once (r = 0).
            ulong r = _owner._keyDerivationRate == 0 ? 0 : index / _owner._keyDerivationRate;
            if (_derived && r == _r)
            {
                return this;
            }

            Dispose();
            using (ICryptoTransform master = CreateCipher(_owner._masterKey))
            {
                Cipher = CreateCipher(_owner.Derive(master, _encryptionLabel, r, _owner._masterKey.Length));
                Auth = new HMACSHA1(_owner.Derive(master, (byte)(_encryptionLabel + 1), r, _owner._authKeySize));
                Salt = _owner.Derive(master, (byte)(_encryptionLabel + 2), r, _owner._masterSalt.Length);
            }
            _r = r;
            _derived = true;
            return this;
        }

        public void Dispose()
        {
            if (Cipher != null)
            {
                Cipher.Dispose();
            }
            if (Auth != null)
            {
                Auth.Dispose();
            }
        }
    }
}
