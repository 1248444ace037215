/*
 * Supplies the fixed path C:\System.xml, which SystemConfigProtection uses for both saving and
 * loading.
 */
namespace Calrevel.Sys.Config
{
    public static class SystemConfigFileLocation
    {
        public static string FullFileLocation
        {
            get
            {
                return @"C:\System.xml";
            }
        }
    }
}
