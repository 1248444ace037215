/*
 * Appends every received chunk to a file before handing it on, wrapping another listener. Listen
 * replaces the caller's callback with one that writes the raw bytes and then forwards them
 * unchanged with the same endpoints. Stop just passes through.
 */
using System;
using System.IO;
using System.Net;

namespace Calrevel.Net.Simplex.NetworkListener
{
    public class FileSavingNetworkListener : INetworkListener
    {
        private INetworkListener DecordatedListener { get; set; }
        private string SaveToFile { get; set; }
        /// <summary>
        /// Serializes appends when the wrapped listener raises callbacks on several threads at
        /// once.
        /// </summary>
        private object FileLock { get; set; }

        public FileSavingNetworkListener(string saveToFile, INetworkListener decoratedListener)
        {
            DecordatedListener = decoratedListener;
            SaveToFile = saveToFile;
            FileLock = new object();
        }

        private void Save(byte[] data, IPEndPoint from, IPEndPoint to, Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            // save the file
            lock (FileLock)
            {
                // The file is opened in append mode and closed again for every chunk. Chunks are
                // written back to back with no separator or endpoint, so chunk boundaries cannot
                // be recovered from the file. If the write throws, the callback below is not
                // reached.
                using (FileStream fileOut = new FileStream(SaveToFile, FileMode.Append))
                {
                    fileOut.Write(data, 0, data.Length);
                }
            }

            // forward to callback
            callback(data, from, to);
        }


        // INetworkListener implementation
        public void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            DecordatedListener.Listen((d, f, t) => Save(d, f, t, callback));
        }

        public void Stop()
        {
            DecordatedListener.Stop();
        }
    }
}
