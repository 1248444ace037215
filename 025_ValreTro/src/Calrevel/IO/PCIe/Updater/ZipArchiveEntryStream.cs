using System;
using System.IO;
using System.IO.Compression;

namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// Read-only, seekable stream over one zip entry. A deflate stream cannot seek, so the entry is
    /// inflated into memory; the archive the entry belongs to stays open until this stream is
    /// disposed, and is disposed with it.
    /// </summary>
    public class ZipArchiveEntryStream : Stream
    {
        private readonly ZipArchive archive;
        private readonly MemoryStream data = new MemoryStream();

        public ZipArchiveEntryStream(ZipArchiveEntry entry)
        {
            this.archive = entry.Archive;
            using (Stream entryStream = entry.Open())
            {
                entryStream.CopyTo(this.data);
            }
            this.data.Position = 0;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return this.data.Length; } }

        public override long Position
        {
            get { return this.data.Position; }
            set { this.data.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.data.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.data.Seek(offset, origin);
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.data.Dispose();
                if (this.archive != null)
                {
                    this.archive.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
