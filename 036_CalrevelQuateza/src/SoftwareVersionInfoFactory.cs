using FENVAVEL.Logging;

namespace Calrevel.Quateza
{
    /// <summary>
    /// Reads the software version from the unit's diagnostics (the version of the running
    /// program).
    /// </summary>
    public class SoftwareVersionInfoFactory
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(SoftwareVersionInfoFactory));
        private readonly ValreTro.SystemCore.Diagnostics _diagnostics;

        public SoftwareVersionInfoFactory(ValreTro.SystemCore.Diagnostics diagnostics)
        {
            _diagnostics = diagnostics;
        }

        public SoftwareVersionInfo Make()
        {
            var diagInfo = _diagnostics.RunDiagnostics();
            var versionInfo = new SoftwareVersionInfo(diagInfo.SoftwareVersionMajor, diagInfo.SoftwareVersionMinor, diagInfo.SoftwareVersionBuild);
            Log.Debug("Software version {0}", versionInfo);
            return versionInfo;
        }
    }
}
