/*
 * Downloads the version file and the update package over FTP using the configured credentials.
 * Both public methods go through DownloadFile, which streams the remote resource to a local file
 * in 2 KB chunks and deletes the partial local file before rethrowing any error.
 * GetAvaliableVersion saves the version file to a fixed local path and returns its first line, or
 * null when the file has no lines. Download errors are not caught there, so they reach the caller.
 * DownloadPackageToDestination writes the package as NodePackage.zip in the given folder.
 */
using System;
using System.IO;
using System.Net;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource.NetworkDownloader
{
    class FtpNetworkDownloader : INetworkDownloader
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.UpdateSoftware.NetworkDownloader.FtpNetworkDownloader");

        private readonly string _updateFileFtpLocation;
        private readonly string _versionFileFtpLocation;
        private readonly string _username;
        private readonly string _password;

        public FtpNetworkDownloader(string updateFileFtpLocation, string versionFileFtpLocation, string username, string password)
        {
            _updateFileFtpLocation = updateFileFtpLocation;
            _versionFileFtpLocation = versionFileFtpLocation;
            _username = username;
            _password = password;
        }

        public string GetAvaliableVersion()
        {
            // The same local path is reused and overwritten on every call. Its folder must already
            // exist, or the FileStream in DownloadFile throws.
            const string versionTxt = @"C:\temp\version.txt";
            DownloadFile(_versionFileFtpLocation, versionTxt);

            string[] lines = File.ReadAllLines(versionTxt);
            // A file with no lines gives null. A blank first line gives an empty string.
            if (lines.Length < 1)
                return null;
            return lines[0];

        }

        public void DownloadPackageToDestination(string destination)
        {
            var destinationFile = Path.Combine(destination, "NodePackage.zip");
            DownloadFile(_updateFileFtpLocation, destinationFile);
        }

        private void DownloadFile(string resource, string destination)
        {
            try
            {
                int bytesRead = 0;
                byte[] buffer = new byte[2048];

                FtpWebRequest request = MakeRequest(resource);

                Log.Debug("Downloading '{0}' to '{1}'", resource, destination);

                // Both streams are disposed on leaving the using block, even on error. That
                // happens before the catch runs, so the local file is closed when
                // RemoveDestinationFile tries to delete it.
                using (var fStream = request.GetResponse().GetResponseStream())
                using (var localFile = new FileStream(destination, FileMode.Create))
                {
                    // Read returns 0 at the end of the response stream, and only the bytesRead
                    // bytes of each chunk are written.
                    while ((bytesRead = fStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        localFile.Write(buffer, 0, bytesRead);
                    }
                }
            }
            catch(Exception)
            {
                // A failed delete is only logged inside RemoveDestinationFile. The original
                // exception is then rethrown with its stack trace intact.
                RemoveDestinationFile(destination);
                throw;
            }
            Log.Debug("Download Complete");
        }

        private FtpWebRequest MakeRequest(string resource)
        {
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(resource);
            // Timeout (6000 ms) limits the wait for the response, and ReadWriteTimeout (30000 ms)
            // limits each read from the data stream.
            req.Timeout = 6000;
            req.ReadWriteTimeout = 30000;
            req.Method = WebRequestMethods.Ftp.DownloadFile;
            req.Credentials = new NetworkCredential(_username, _password);
            return req;
        }

        private void RemoveDestinationFile(string destinationFile)
        {
            try
            {
                File.Delete(destinationFile);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error deleting update file");
            }
        }
    }
}
