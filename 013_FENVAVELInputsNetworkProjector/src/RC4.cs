using System;
using System.Collections.Generic;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// The RC4 stream cipher of standard RDP security. One instance serves a whole session: it keeps
    /// one keystream per key, so the client-to-server stream (encrypt key) and the server-to-client
    /// stream (decrypt key) each continue from PDU to PDU in the order the calls come. A key it has
    /// not seen (the first use, or the new key after a key update) starts a fresh keystream.
    /// </summary>
    public class RC4
    {
        private readonly Dictionary<string, State> states = new Dictionary<string, State>();

        public byte[] Encrypt(byte[] key, byte[] data)
        {
            return Transform(key, data);
        }

        public byte[] Decrypt(byte[] key, byte[] data)
        {
            return Transform(key, data);
        }

        private byte[] Transform(byte[] key, byte[] data)
        {
            State state;
            string id = BitConverter.ToString(key);
            lock (states)
            {
                if (!states.TryGetValue(id, out state))
                {
                    state = new State(key);
                    states.Add(id, state);
                }
            }
            lock (state)
            {
                return state.Process(data);
            }
        }

        private class State
        {
            private readonly byte[] s = new byte[256];
            private int i;
            private int j;

            public State(byte[] key)
            {
                for (int n = 0; n < 256; n++)
                {
                    s[n] = (byte)n;
                }
                int k = 0;
                for (int n = 0; n < 256; n++)
                {
                    k = (k + s[n] + key[n % key.Length]) & 0xFF;
                    byte t = s[n];
                    s[n] = s[k];
                    s[k] = t;
                }
            }

            public byte[] Process(byte[] data)
            {
                byte[] result = new byte[data.Length];
                for (int n = 0; n < data.Length; n++)
                {
                    i = (i + 1) & 0xFF;
                    j = (j + s[i]) & 0xFF;
                    byte t = s[i];
                    s[i] = s[j];
                    s[j] = t;
                    result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
                }
                return result;
            }
        }
    }
}
