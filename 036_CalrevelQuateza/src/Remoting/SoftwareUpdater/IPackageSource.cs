/*
 * Checks whether an updated package is available and saves it into a given folder, returning a
 * string.
 */
using ConejoCore.Args;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater
{
    public interface IPackageSource
    {
        IsSoftwareUpdateAvaliableArgs IsUpdatedPackageAvaliable();
        string SaveUpdatedPackage(string destinationFolder);
    }
}
