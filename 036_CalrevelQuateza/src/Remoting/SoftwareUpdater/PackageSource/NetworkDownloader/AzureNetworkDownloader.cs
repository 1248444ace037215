/*
 * Fetches an update package from an Azure file share and reads the available version string over
 * HTTP. DownloadPackageToDestination connects to the share on every call, looks in the
 * "IxrinixDownloads" directory for the first file whose name ends in "bfw", and writes it as
 * NodePackage.zip in the destination folder. If the share is missing on the first call, the
 * directory field stays null and the download quietly does nothing. GetAvaliableVersion blocks on
 * an HTTP GET of the configured URI and returns the response body, or an empty string when the
 * request fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using FENVAVEL.Logging;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.File;
using Calrevel.Quateza;
using Calrevel.Quateza.Resources;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource.NetworkDownloader
{
    public class AzureNetworkDownloader : INetworkDownloader
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (AzureNetworkDownloader));
        /// <summary>
        /// Set by StartupCloudClient only when the share exists, so it is null until then and
        /// readers go through the null-conditional operator.
        /// </summary>
        CloudFileDirectory _ixrinixDownloads;
        private readonly string _storageConnectionString;
        private readonly string _shareName;
        private readonly string _versionUri;

        public AzureNetworkDownloader(string storageConnectionString, string shareName, string versionUri)
        {
            _storageConnectionString = storageConnectionString;
            _shareName = shareName;
            _versionUri = versionUri;
        }

        private void StartupCloudClient()
        {
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(_storageConnectionString);
            CloudFileClient fileClient = storageAccount.CreateCloudFileClient();
            CloudFileShare fileShare = fileClient.GetShareReference(_shareName);
            if (fileShare.Exists())
            {
                CloudFileDirectory rootDir = fileShare.GetRootDirectoryReference();
                _ixrinixDownloads = rootDir.GetDirectoryReference("IxrinixDownloads");
            }
        }

        private CloudFileDirectory GetRepoRoot()
        {
            return _ixrinixDownloads;
        }

        public void DownloadPackageToDestination(string destination)
        {
            Log.Info(string.Format("Current system time will affect whether HTTPS fails. Current time is: {0}", DateTime.Now));
            StartupCloudClient();

            var destinationFile = Path.Combine(destination, "NodePackage.zip");
            // Only the first match in listing order is used, and the suffix test has no dot, so
            // "x.bfw" matches. With no match the result is null and no destination file is
            // created.
            var file = GetRepoRoot()?.ListFilesAndDirectories().OfType<CloudFile>().FirstOrDefault(x=>x.Name.EndsWith("bfw"));
            // FileMode.Create overwrites any NodePackage.zip left by an earlier download.
            file?.DownloadToFile(destinationFile, FileMode.Create);
        }

        public string GetAvaliableVersion()
        {
            Log.Info(string.Format("Current system time will affect whether HTTPS fails. Current time is: {0}", DateTime.Now));
            string version = string.Empty;
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var webResponseTask = httpClient.GetStringAsync(_versionUri);
                    // Wait blocks the calling thread until the GET finishes. A failed request
                    // surfaces here as an AggregateException, which the catch below handles.
                    webResponseTask.Wait();
                    if (webResponseTask.IsCompleted)
                        version = webResponseTask.Result;
                }
                catch (Exception)
                { 
                    // Any failure gives the empty string, the same value an empty response body
                    // would give.
                    return version;
                }
            }

            return version;
        }
    }
}
