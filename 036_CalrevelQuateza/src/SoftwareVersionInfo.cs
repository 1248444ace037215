namespace Calrevel.Quateza
{
    /// <summary>
    /// The running software's version, major.minor.build.
    /// </summary>
    public class SoftwareVersionInfo
    {
        public SoftwareVersionInfo(int softwareMajor, int softwareMinor, int softwareBuild)
        {
            SoftwareMajor = softwareMajor;
            SoftwareMinor = softwareMinor;
            SoftwareBuild = softwareBuild;
        }

        public int SoftwareMajor { get; private set; }

        public int SoftwareMinor { get; private set; }

        public int SoftwareBuild { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}", SoftwareMajor, SoftwareMinor, SoftwareBuild);
        }
    }
}
