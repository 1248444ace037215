namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// Whether an update request was accepted.
    /// </summary>
    public enum UpdateResult
    {
        Success,
        Busy,
        NoChannelToUpdate,
        MissingMacAddress,
    }
}
