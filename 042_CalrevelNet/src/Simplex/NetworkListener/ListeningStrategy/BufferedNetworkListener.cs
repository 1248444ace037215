/*
 * Regroups received bytes into whole fixed-size structures before passing them on, keeping any
 * partial structure for the next chunk.
 */
using System;
using System.Net;
using Calrevel.Net.Simplex.StructureBuffer;

namespace Calrevel.Net.Simplex.NetworkListener.ListeningStrategy
{
    public class BufferedNetworkListener : INetworkListener
    {
        // properties
        public IStructureBuffer Buffer { get; set; }
        private INetworkListener WrappedListener { get; set; }

        public BufferedNetworkListener(INetworkListener wrappedListener, int structureSize)
        {
            WrappedListener = wrappedListener;
            Buffer = new MemoryStreamStructureBuffer(structureSize);
        }

        public void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            WrappedListener.Listen((d, f, t) => ListenCallback(d, f, t, callback));
        }

        public void Stop()
        {
            WrappedListener.Stop();
        }

        private void ListenCallback(byte[] data, IPEndPoint from, IPEndPoint to, Action<byte[], IPEndPoint, IPEndPoint> followOnCallback)
        {
            Buffer.Store(data);

            // Example with structureSize 8: a 20-byte chunk makes 2 structures available. With the
            // MemoryStreamStructureBuffer set in the constructor, ReadStructure returns all 16
            // bytes in one array and keeps 4. A following 3-byte chunk leaves 7 bytes, the count
            // is 0, and nothing is forwarded.
            if (Buffer.GetCountOfStructuresAvaliable() == 0) { return; }

            byte[] structure = Buffer.ReadStructure();

            followOnCallback(structure, from, to);
        }
    }
}
