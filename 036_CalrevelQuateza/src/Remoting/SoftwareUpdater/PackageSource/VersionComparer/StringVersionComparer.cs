/*
 * Decides whether a dotted version string is newer than the installed version by comparing major,
 * minor and build numbers in that order. Missing or non-numeric parts count as 0, extra parts are
 * ignored, and null on either side gives false.
 */
using System.Linq;

namespace Calrevel.Quateza.Remoting.SoftwareUpdater.PackageSource.VersionComparer
{
    public class StringVersionComparer : IVersionComparer
    {
        public bool IsThisNewerThanThat(string thisVersion, SoftwareVersionInfo thatVersion)
        {
            if (thisVersion == null || thatVersion == null) return false;

            var portions = thisVersion.Split('.');
            int major = 0, minor = 0, build = 0;

            // TryParse leaves 0 in the out value when parsing fails, so "2.x.7" reads as 2, 0, 7.
            if(portions.Count() >= 1) int.TryParse(portions[0], out major);
            if(portions.Count() >= 2) int.TryParse(portions[1], out minor);
            if(portions.Count() >= 3) int.TryParse(portions[2], out build);

            if (thatVersion.SoftwareMajor < major) return true;
            if (thatVersion.SoftwareMajor > major) return false;
            if (thatVersion.SoftwareMinor < minor) return true;
            if (thatVersion.SoftwareMinor > minor) return false;
            // Equal versions are not newer. For example "1.4.2" against installed 1.3.9 has the
            // same major and a higher minor, so the method returns true before build is checked.
            if (thatVersion.SoftwareBuild < build) return true;
            return false;
        }
    }
}
