/*
 * Pairs an update outcome with the reboot requirement reported alongside it.
 */
namespace Calrevel.IO.PCIe.Updater
{
    public class UpdaterOperationResult
    {
        public UpdateResult Result { get; set; }
        public RebootRequirement RebootRequirement { get; set; }
    } //Class:UpdaterOperationResult
}
