/*
 * Fetches the available version string and downloads the package to a destination.
 */
namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource
{
    public interface INetworkDownloader
    {
        string GetAvaliableVersion();
        void DownloadPackageToDestination(string destination);
    }
}
