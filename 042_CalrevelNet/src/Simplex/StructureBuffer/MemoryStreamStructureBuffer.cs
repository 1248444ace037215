using System;
using System.IO;

namespace Calrevel.Net.Simplex.StructureBuffer
{

    /// <summary>
    /// Splits a byte stream into whole records of a fixed size; bytes left after a partial record
    /// wait for the next read. Two streams are swapped on each read so the leftover need not be
    /// copied back.
    /// </summary>
    public class MemoryStreamStructureBuffer : IStructureBuffer
    {

        public MemoryStream Buffer { get; set; }
        private MemoryStream BackBuffer { get; set; }
        private int StructureSize { get; set; }
        
        
        public MemoryStreamStructureBuffer(int structureSize)
        {
            Buffer = new MemoryStream();
            BackBuffer = new MemoryStream();

            StructureSize = structureSize;
        }

        /// <summary>
        /// Stores data in the buffer or back buffer (depending on what's going on).
        /// Assumes that both are in a good place at this point.  No concurrency issues
        /// whatsoever because we don't dig into the back buffer until we're pretty sure
        /// we're not adding anything to it.
        /// </summary>
        public void Store(byte[] data, int length)
        {
            Buffer.Write(data, 0, length);
        }

        public int GetCountOfStructuresAvaliable()
        {
            // Integer division drops a trailing partial record, so with a size of 12 and 30 bytes
            // stored this returns 2. A size of zero throws here.
            return (int)(Buffer.Length / StructureSize);
        }

        /// <summary>
        /// Reads the specified number of structures from the buffer.
        /// Assumes that the caller behaves such that no more data is
        /// added to the buffer until this call returns in its entirity.
        /// 
        /// Frees the backbuffer from any state it might be in
        /// </summary>
        public byte[] ReadStructure(int structureCount)
        {
            // read that many structures off the buffer
            int bytesToRead = structureCount * StructureSize;
            byte[] toReturn = new byte[bytesToRead];
            // Reads from the start; the write position was left at the end of the stream by Store.
            Buffer.Position = 0;
            Buffer.Read(toReturn, 0, bytesToRead);

            // now move the rest to the back buffer
            int restOfBytes = (int)(Buffer.Length - Buffer.Position);
            if(restOfBytes > 0)
            {
                // SetLength grows the back buffer so its raw array can take the leftover bytes
                // directly.
                BackBuffer.SetLength(restOfBytes);
                Buffer.Read(BackBuffer.GetBuffer(), 0, restOfBytes);
                // Writing must resume after the leftover bytes, not overwrite them.
                BackBuffer.Position = restOfBytes;
            }

            // swap the backbuffer and the buffer
            // first free up the old buffer in whatever state it is in
            Buffer.SetLength(0);

            // The emptied stream becomes the back buffer for the next read.
            MemoryStream tempBuffer = Buffer;
            Buffer = BackBuffer;
            BackBuffer = tempBuffer;

            // return the structure
            return toReturn;
        }

        public void Store(byte[] data)
        {
            Store(data, data.Length);
        }

        public byte[] ReadStructure()
        {
            return ReadStructure(GetCountOfStructuresAvaliable());
        }
    }
}
