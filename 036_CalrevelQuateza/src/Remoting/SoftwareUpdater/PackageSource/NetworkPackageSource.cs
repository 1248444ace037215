/*
 * Adapts an INetworkDownloader to the package-source contract by turning exceptions into resource
 * names. IsUpdatedPackageAvaliable fetches the remote version and asks the comparer whether it is
 * newer than the running version. SaveUpdatedPackage downloads the package into the given folder.
 * Both run the downloader call through GetErrorMessage, so they report success as null and failure
 * as a resource name rather than throwing.
 */
using System;
using FENVAVEL.Logging;
using ConejoCore.Args;
using Calrevel.Quateza.Resources;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource
{
    public class NetworkPackageSource : IPackageSource
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.UpdateSoftware.NetworkDownloaderUpdateSoftware");

        private readonly INetworkDownloader _networkDownloader;
        private readonly IVersionComparer _versionComparer;
        private readonly SoftwareVersionInfo _currentVersion;

        public NetworkPackageSource(INetworkDownloader networkDownloader,
                                    IVersionComparer versionComparer,
                                    SoftwareVersionInfo currentVersion)
        {
            _networkDownloader = networkDownloader;
            _versionComparer = versionComparer;
            _currentVersion = currentVersion;
        }

        public IsSoftwareUpdateAvaliableArgs IsUpdatedPackageAvaliable()
        {

            string avaliableVersion = null;
            // The lambda writes the captured local. avaliableVersion is only meaningful when no
            // error message comes back.
            string errorMessage = GetErrorMessage(()=>
                                               {//code to call
                                                   avaliableVersion = _networkDownloader.GetAvaliableVersion();
                                               });


            var args = new IsSoftwareUpdateAvaliableArgs();
            if (errorMessage != null)
            {
                args.IsUpdateAvaliable = false;
                args.ErrorResource = errorMessage;
            }
            else
            {
                // A null or empty version from the downloader is not treated as an error here; the
                // comparer alone decides.
                args.IsUpdateAvaliable = _versionComparer.IsThisNewerThanThat(avaliableVersion, _currentVersion);
                args.NewVersion = avaliableVersion;
            }
            return args;
        }

        public string SaveUpdatedPackage(string destination)
        {
            return GetErrorMessage(()=> _networkDownloader.DownloadPackageToDestination(destination));
        }

        /// <summary>
        /// Returns null on success, the no-internet resource name for a WebException, and the
        /// general update-error name for anything else. WebException must be caught first, or the
        /// general handler would take it.
        /// </summary>
        private string GetErrorMessage(Action codeToRun)
        {
            try
            {
                codeToRun();
            }
            catch (System.Net.WebException webException)
            {
                Log.Error(webException, "Web Error");
                return ResourceName.GetPropertyName(()=> Fix.Jalvera.Quateza.Resources.HomeResources.noInternetAccessWarning);
            }
            catch (Exception e)
            {
                Log.Error(e, "General Error");
                return ResourceName.GetPropertyName(()=> Fix.Jalvera.Quateza.Resources.HomeResources.updateError);
            }
            return null;
        }
    }
}
