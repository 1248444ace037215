namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.UvioSource
{
    /// <summary>
    /// The capture board's readings from the unit's diagnostics.
    /// </summary>
    public class UbiSystemCoreUvioSource : IUvioSource
    {
        private readonly ValreTro.SystemCore.Diagnostics _diagnostics;

        public UbiSystemCoreUvioSource(ValreTro.SystemCore.Diagnostics diagnostics)
        {
            _diagnostics = diagnostics;
        }

        public bool HasUvioBoard()
        {
            return _diagnostics.RunDiagnostics().HasUvioBoard;
        }

        public string GetFirmwareVersion()
        {
            var info = _diagnostics.RunDiagnostics();
            return string.Format("{0}.{1}", info.FirmwareVersion, info.FirmwareBuild);
        }

        public string GetCpldVersion()
        {
            var info = _diagnostics.RunDiagnostics();
            return string.Format("{0}.{1}", info.CpldRevision, info.CpldBuild);
        }

        public int GetFpgaTempInF()
        {
            return _diagnostics.RunDiagnostics().FpgaTempature;
        }

        public int GetUvioBoardTempInF()
        {
            return _diagnostics.RunDiagnostics().UvioBoardTempature;
        }

        public string GetInput1Info()
        {
            var info = _diagnostics.RunDiagnostics();
            return FormatInput(info.Input1ConnectedDevice, info.Input1HActive, info.Input1VActive, info.Input1RefreshRate);
        }

        public string GetInput2Info()
        {
            var info = _diagnostics.RunDiagnostics();
            return FormatInput(info.Input2ConnectedDevice, info.Input2HActive, info.Input2VActive, info.Input2RefreshRate);
        }

        private static string FormatInput(bool connected, int width, int height, double refreshRate)
        {
            if (!connected)
                return "Not connected";
            return string.Format("{0}x{1} {2:f2}Hz", width, height, refreshRate);
        }
    }
}
