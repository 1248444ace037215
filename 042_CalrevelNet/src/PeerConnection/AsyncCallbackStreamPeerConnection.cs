/*
 * Drives a stream peer with the asynchronous Begin/End pattern. Start issues one BeginRead. Each
 * completion copies the bytes read, raises DataReceived, and only then issues the next read, so
 * one read is outstanding and the handlers for a connection run one after another. Each send
 * starts its own BeginWrite. End of stream and every failure go to HandleClose, which acts once,
 * disposes the stream and raises Closed.
 */
using System;
using System.IO;
using FENVAVEL.Logging;

namespace Calrevel.Net.PeerConnection
{
    public class AsyncCallbackStreamPeerConnection : StreamPeerConnectionBase
    {
        private static TraceQueue Log = new TraceQueue(typeof(AsyncCallbackStreamPeerConnection));



        public AsyncCallbackStreamPeerConnection(Stream stream, string name = null, int bufferSize = 65536) : base(stream, bufferSize, name)
        {}

        protected override void HandleStart()
        {
            Read();
        }

        private void Read()
        {
            try
            {
                _stream.BeginRead(_buffer, 0, _buffer.Length, (IAsyncResult ar) =>
                {
                    // Set only after the DataReceived handlers return normally, so an exception
                    // from a handler closes the connection instead of reading again.
                    bool callagainAfterHandle = false;

                    try
                    {
                        int bytesRead = _stream.EndRead(ar);

                        if (bytesRead > 0)
                        {   
                            // The copy is needed because the next read reuses _buffer.
                            OnDataReceived(this, CopyBuffer(bytesRead));
                            callagainAfterHandle = true;
                        }
                        else
                        { 
                            // Zero bytes means the remote side closed the stream, which is treated
                            // as an expected close.
                            Log.Trace("No data read for '{0}', assuming closed", _name);
                            HandleClose(true);
                        }
                    }
                    catch (ObjectDisposedException odEx)
                    {
                        // Treated as an expected close; if Close already ran, the HandleClose call
                        // that follows does nothing because RequestClose has already returned true
                        // once.
                        HandleClosedDueToObjectDisposedException(odEx);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error reading stream for '{0}'", _name);
                        HandleClose(false);
                    }
                    finally
                    {
                        if (callagainAfterHandle)
                        {
                            Read();
                        }
                    }
                }, null);
            }
            catch (ObjectDisposedException odEx)
            {
                HandleClosedDueToObjectDisposedException(odEx);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error trying to begin read for '{0}'", _name);
                HandleClose(false);
            } 
        }

        private void HandleClosedDueToObjectDisposedException(ObjectDisposedException odEx)
        {
            Log.Trace("Assuming connection closed because stream for '{0}' is disposed. Actual: {1}", _name, odEx.Message);
            HandleClose(true);
        }

        protected override void HandleSendData(byte[] data)
        {
            try
            {
                _stream.BeginWrite(data, 0, data.Length, (IAsyncResult ar) =>
                {
                    try
                    {
                        _stream.EndWrite(ar);
                    }
                    catch (ObjectDisposedException odEx)
                    {
                        HandleClosedDueToObjectDisposedException(odEx);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error writing data for '{0}'", _name);
                        HandleClose(false);
                    }
                }, null);
            }
            catch (ObjectDisposedException odEx)
            {
                HandleClosedDueToObjectDisposedException(odEx);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error trying to begin writing data for '{0}'", _name);
                HandleClose(false);
            } 
        }

        protected override void HandleClose(bool wasExpected)
        {
            // Only the first close request goes on, whichever of Close, end of stream or an error
            // gets here first; later calls return without raising Closed again.
            if (!RequestClose())
            {
                return;
            }

            Log.Trace("Closing '{0}', expected = {1}", _name, wasExpected);

            // The stream is disposed before Closed is raised, so Closed handlers see a stream that
            // is already closed.
            CloseStream();
            OnClosed(this, wasExpected);
        }
    }
}
