/*
 * Base class for peer connections over a Stream. The public Start, SendData and Close forward to
 * abstract Handle methods that a subclass implements. This class owns the stream, a reusable read
 * buffer, a display name and a once-only close flag. Subclasses raise events through
 * OnDataReceived and OnClosed and call RequestClose so that closing happens once.
 */
using System;
using System.IO;

namespace Calrevel.Net.PeerConnection
{
    public abstract class StreamPeerConnectionBase : IPeerConnection
    {
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<IPeerConnection, byte[]> DataReceived = (b, d) => { };
        public event Action<IPeerConnection, bool> Closed = (b, d) => { };

        protected Stream _stream { get; private set; }
        protected string _name { get; private set; }
        /// <summary>
        /// Sized by the constructor's bufferSize and shared by every read, so subclasses copy out
        /// of it with CopyBuffer before passing data on.
        /// </summary>
        protected byte[] _buffer { get; private set; }

        private object _closeLock;
        private bool _closed;

        public StreamPeerConnectionBase(Stream stream, int bufferSize, string name = null)
        {
            _stream = stream;
            _buffer = new byte[bufferSize];
            _closeLock = new object();
            _closed = false;

            if (name != null)
            {
                _name = name;
            }
            else
            {
                // With no name given, ToString and log messages use the runtime type's full name.
                _name = this.GetType().ToString();
            }
        }

        public override string ToString()
        {
            return _name;
        }

        #region Template Methods

        public void Start()
        {
            HandleStart();
        }

        public void SendData(byte[] data)
        {
            HandleSendData(data);
        }

        public void Close()
        {
            // A close started by the caller is always counted as expected.
            HandleClose(true);
        }

        #endregion

        #region AbstractMethods

        protected abstract void HandleStart();
        protected abstract void HandleSendData(byte[] data);
        protected abstract void HandleClose(bool wasExpected);

        #endregion

        #region Support methods

        protected void OnDataReceived(IPeerConnection peerConnection, byte[] data)
        {
            DataReceived(peerConnection, data);
        }

        protected void OnClosed(IPeerConnection peer, bool wasExpected)
        {
            Closed(peer, wasExpected);
        }

        /// <summary>
        /// Returns true if best to close (no previous call) 
        /// false if already marked as closed
        /// </summary>
        protected bool RequestClose()
        {
            // The lock makes the check-and-set atomic, so a read callback and a caller closing at
            // the same time cannot both go on.
            lock (_closeLock)
            {
                if (_closed)
                {
                    return false;
                }

                _closed = true;

                return true;
            }
        }

        protected byte[] CopyBuffer(int bytesRead)
        {
            byte[] newPayload = new byte[bytesRead];
            Array.Copy(_buffer, newPayload, bytesRead);

            return newPayload;
        }

        protected void CloseStream()
        {
            _stream.Dispose();
        }

        #endregion
    }
}
