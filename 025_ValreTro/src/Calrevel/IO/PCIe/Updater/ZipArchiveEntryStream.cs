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
    public class ZipArchiveEntryStream : MemoryStream
    {
        private readonly ZipArchive archive;

        public ZipArchiveEntryStream(ZipArchiveEntry entry)
            : base(Inflate(entry), false)
        {
            this.archive = entry.Archive;
        }

        private static byte[] Inflate(ZipArchiveEntry entry)
        {
            using (Stream entryStream = entry.Open())
            using (MemoryStream data = new MemoryStream())
            {
                entryStream.CopyTo(data);
                return data.ToArray();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.archive != null)
            {
                this.archive.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
