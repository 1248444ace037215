using System.Text;
using FENVAVEL.Logging;
using Calrevel.Sys.Config;

namespace Calrevel.Quateza
{
    /// <summary>
    /// What hardware this unit has. The product comes from the protected system file
    /// (Calrevel.Sys.Config); the classic products carry the UVIO capture/output board and the
    /// front-panel OLED display, the others output through the motherboard. TestDVI adds the board
    /// on any product. An unreadable system file counts as IxrinixTeam. The NIC names come from
    /// settings.
    /// </summary>
    public static class HardwareConfig
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.HardwareConfig");

        static HardwareConfig()
        {
            ProductType = Product.IxrinixTeam;
            NicName1 = Properties.Settings.Default.NicName1;
            NicName2 = Properties.Settings.Default.NicName2;
        }

        public static Product ProductType { get; private set; }

        public static bool UseOledDisplay { get; private set; }

        public static bool UseUvioBoard { get; private set; }

        public static bool UseUvioBoardForOutput { get; private set; }

        public static string NicName1 { get; private set; }

        public static string NicName2 { get; private set; }

        public static void Initialize(bool testDvi)
        {
            SystemConfig systemConfig;
            if (new SystemConfigProtection().TryLoad(out systemConfig))
            {
                ProductType = systemConfig.Product;
            }
            else
            {
                Log.Warn("Unable to load the system config, assuming product {0}.", ProductType);
            }

            bool isClassic = ProductType == Product.PhoenixClassic || ProductType == Product.IxrinixClassic;

            UseOledDisplay = isClassic;
            UseUvioBoard = isClassic || testDvi;
            UseUvioBoardForOutput = isClassic;
        }

        public new static string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("ProductType: {0}, ", ProductType);
            sb.AppendFormat("UseOledDisplay: {0}, ", UseOledDisplay);
            sb.AppendFormat("UseUvioBoard: {0}, ", UseUvioBoard);
            sb.AppendFormat("UseUvioBoardForOutput: {0}, ", UseUvioBoardForOutput);
            sb.AppendFormat("NicName1: {0}, NicName2: {1}", NicName1, NicName2);
            return sb.ToString();
        }
    }
}
