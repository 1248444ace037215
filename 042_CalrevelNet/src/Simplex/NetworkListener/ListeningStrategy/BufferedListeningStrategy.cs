/*
 * Wraps another listening strategy so that received bytes are rebuilt into fixed-size structures
 * before they are passed on. Starting and stopping are delegated unchanged. Only the read path is
 * intercepted: each chunk is stored in a MemoryStreamStructureBuffer built with structureSize.
 */
using System;
using System.Net;
using Calrevel.Net.Simplex.StructureBuffer;

namespace Calrevel.Net.Simplex.NetworkListener.ListeningStrategy
{
    public class BufferedListeningStrategy : IListeningStrategy
    {
        public IStructureBuffer Buffer { get; set; } 
        private IListeningStrategy WrappedStrategy { get; set; }

        public BufferedListeningStrategy(IListeningStrategy wrappedStrategy, int structureSize)
        {
            WrappedStrategy = wrappedStrategy;
            Buffer = new MemoryStreamStructureBuffer(structureSize);
        }

        public void ReadDataAndRemoteEndPointFromAsyncResult(IAsyncResult result, IPEndPoint localEndpoint, Action<DataEndPoint> dataRead)
        {
            WrappedStrategy.ReadDataAndRemoteEndPointFromAsyncResult(result, localEndpoint, 
                data => ReadCallback(data, dataRead));
        }

        private void ReadCallback(DataEndPoint data, Action<DataEndPoint> followOnCallback)
        {
            // The buffer is shared by every sender, and a forwarded structure carries the endpoint
            // of the chunk that completed it.
            Buffer.Store(data.Data);

            if (Buffer.GetCountOfStructuresAvaliable() == 0)
            {
                return;
            }

            // At most one structure is forwarded per chunk; any further complete ones wait in
            // Buffer for the next chunk.
            var packageBuffer = Buffer.ReadStructure();

            followOnCallback(new DataEndPoint
            {
                Data = packageBuffer,
                EndPoint = data.EndPoint
            });
        }

        public void StartListen(AsyncCallback callback, object state)
        {
            WrappedStrategy.StartListen(callback, state);
        }

        

        public void StopListen()
        {
            WrappedStrategy.StopListen();
        }
    }
}
