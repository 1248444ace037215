/*
 * Pairs a binary file path with the version item for its module.
 */
namespace Calrevel.IO.PCIe.Updater
{
    public class FlashModuleListing
    {
        public string BinaryFileName { get; set; }
        public FlashVersionItem Module { get; set; }
    } //Class:FlashModuleListing
}
