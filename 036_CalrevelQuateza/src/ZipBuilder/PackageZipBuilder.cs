/*
 * Builds zip bytes in memory through System.IO.Packaging. Each CreateZip returns a fresh step that
 * takes named byte arrays through chained Add calls and yields the finished archive from Finish.
 */
namespace Calrevel.Quateza.ZipBuilder
{
    using System;
    using System.IO;
    using System.IO.Packaging;

    public class PackageZipBuilder : IZipBuilder
    {
        private class PackageZipStep : IZipStep
        {
            private readonly MemoryStream _ms;
            private readonly Package _zip;

            public PackageZipStep()
            {
                _ms = new MemoryStream();
                _zip = Package.Open(_ms, FileMode.Create, FileAccess.ReadWrite);
            }

            public IZipStep Add(string name, byte[] data)
            {
                // Only the file name is kept, so logs\a.txt becomes part /a.txt. Two entries with
                // the same file name map to the same part, which Package rejects.
                Uri partUri = PackUriHelper.CreatePartUri(new Uri(string.Format(".\\{0}", Path.GetFileName(name)), UriKind.Relative));
                PackagePart part = _zip.CreatePart(partUri, string.Empty, CompressionOption.Normal);

                using (Stream partStream = part.GetStream())
                {
                    partStream.Write(data, 0, data.Length);
                }

                return this;
            }
            public byte[] Finish()
            {
                // Closing the package flushes the parts and the zip directory into the memory
                // stream before its bytes are copied out.
                _zip.Close();

                return _ms.ToArray();
            }
        }

        public IZipStep CreateZip() { return new PackageZipStep(); }
    }
}
