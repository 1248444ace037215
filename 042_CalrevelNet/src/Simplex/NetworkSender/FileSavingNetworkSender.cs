/*
 * Records every outgoing payload by appending it to a file, then forwards it to another sender.
 * Open, Close and IsOpen pass straight through.
 */
using System;
using System.IO;
using System.Net;
using Calrevel.Net.Simplex.NetworkSender;

namespace Calrevel.Net.Simplex.NetworkSender
{
    /// <summary>
    /// A NetworkSender that also saves the output of all messages
    /// </summary>
    public class FileSavingNetworkSender : INetworkSender
    {
        // fields
        private string Filename { get; set; }
        private INetworkSender WrappedSender { get; set; }
        /// <summary>
        /// Serializes appends when Send is called from several threads.
        /// </summary>
        private object FileLock { get; set; }

        // construction
        public FileSavingNetworkSender(string filename, INetworkSender wrappedSender)
        {
            Filename = filename;
            WrappedSender = wrappedSender;
            FileLock = new object();
        }

        // internal
        private void Save(byte[] payload)
        {
            // save the file
            lock (FileLock)
            {
                // The file is opened in append mode and closed per payload, and payloads are
                // written back to back with nothing between them.
                using (FileStream fileOut = new FileStream(Filename, FileMode.Append))
                {
                    fileOut.Write(payload, 0, payload.Length);
                }
            }
        }
     
        // INetworkSender implementation
        public void Send(byte[] payload, Action<int> callback)
        {
            // Saving comes first, so a payload is recorded even if the wrapped sender is closed or
            // the send fails. A failed write throws before anything is sent.
            Save(payload);
            WrappedSender.Send(payload, callback);
        }

        public bool IsOpen
        {
            get { return WrappedSender.IsOpen; }
        }

        public bool Open(IPEndPoint destinationEP)
        {
            return WrappedSender.Open(destinationEP);
        }

        public void Close()
        {
            WrappedSender.Close();
        }
    }
}
