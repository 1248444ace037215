/*
 * Tells whether a version string is newer than a SoftwareVersionInfo.
 */
namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource
{
    public interface IVersionComparer
    {
        bool IsThisNewerThanThat(string thisVersion, SoftwareVersionInfo thatVersion);
    }
}
