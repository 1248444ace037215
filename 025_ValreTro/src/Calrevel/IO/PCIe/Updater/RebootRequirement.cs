namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// What the system needs once an update is done for the new firmware to run.
    /// </summary>
    public enum RebootRequirement
    {
        None,
        Reboot,
        PowerOff,
    }
}
