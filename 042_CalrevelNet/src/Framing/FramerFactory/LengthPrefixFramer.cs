/*
 * Adds and strips a 4-byte length prefix so a byte stream can be split back into whole messages.
 * Frame keeps no state. On the receive side, AddPayload collects chunks in _buffer and
 * IsFrameAvaliable checks for a complete frame. GetNextPayload then removes that frame and moves
 * any leftover bytes to _backBuffer, swapping the two streams so unread data always starts at
 * offset 0.
 */
using System;
using System.IO;

namespace Calrevel.Net.Framing.FramerFactory
{
    public class LengthPrefixFramer : IFramer
    {
        private MemoryStream _buffer { get; set; }
        private MemoryStream _backBuffer { get; set; }
        private readonly int _intSize;

        public LengthPrefixFramer()
        {
            _intSize = sizeof(int);
            _buffer = new MemoryStream();
            _backBuffer = new MemoryStream();
        }

        public byte[] Frame(byte[] payload)
        {
            // For a 3-byte payload this yields 7 bytes: the length 3 in the first four bytes, in
            // the machine's byte order from BitConverter, followed by the payload.
            var newPayload = new byte[payload.Length + _intSize];

            Array.Copy(GetBytesFromInt(payload.Length), newPayload, _intSize);
            Array.Copy(payload, 0, newPayload, _intSize, payload.Length);

            return newPayload;
        }

        private byte[] GetBytesFromInt(int value)
        {
            return BitConverter.GetBytes(value);
        }

        private int GetIntFromBytes(byte[] data)
        {
            return BitConverter.ToInt32(data, 0);
        }

        public void AddPayload(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            AddPayload(payload, payload.Length);   
        }

        public void AddPayload(byte[] payload, int length)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            // Writes at the stream's current position, which SwapBuffers leaves at the end of any
            // carried-over bytes, so new data is always appended.
            _buffer.Write(payload, 0, length);
        }

        public bool IsFrameAvaliable()
        {
            //No int data... 
            if (_buffer.Length < _intSize)
            {
                return false;
            }

            //Smaller than int plus payload length
            if (_buffer.Length - _intSize < GetNextPayloadSize())
            {
                return false;
            }

            return true;
        }

        private int GetNextPayloadSize()
        {
            // Reads the prefix straight from the underlying array, relying on unread data always
            // starting at offset 0.
            return GetIntFromBytes(_buffer.GetBuffer());
        }

        public byte[] GetNextPayload()
        {
            if (!IsFrameAvaliable())
            {
                throw new InvalidOperationException("No full payload in buffer");
            }

            var nextPayloadSize = GetNextPayloadSize();

            // A negative prefix still passes IsFrameAvaliable, so it is rejected here, and all
            // buffered bytes are discarded before the throw.
            if (nextPayloadSize < 0)
            {
                _buffer.SetLength(0);
                throw new InvalidDataException("Invalid payload length in buffer");
            }

            var nextPayload = new byte[nextPayloadSize];
            _buffer.Position = _intSize;
            _buffer.Read(nextPayload, 0, nextPayloadSize);

            SwapBuffers();

            return nextPayload;
        }

        private void SwapBuffers()
        {
            // Example: 9 buffered bytes holding a 4+3 byte frame leave Position at 7, so the
            // remaining 2 bytes move to the start of _backBuffer.
            int countRemaining = (int)(_buffer.Length - _buffer.Position);

            if (countRemaining > 0)
            {
                _backBuffer.SetLength(countRemaining);
                _buffer.Read(_backBuffer.GetBuffer(), 0, countRemaining);
                _backBuffer.Position = countRemaining;
            }

            _buffer.SetLength(0);
            MemoryStream temp = _buffer;
            _buffer = _backBuffer;
            _backBuffer = temp;
        }
    }
}
