/*
 * Lists files in the roots of removable drives that match a filter string.
 */
using System.Collections.Generic;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource
{
    public interface IRemovableDriveRootScanner
    {
        IEnumerable<string> GetAllFilesInRemovableDriveRoots(string filter);
    }
}
