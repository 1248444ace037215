namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// Raised when a background programming or erase operation of the firmware updater ends.
    /// </summary>
    public delegate void UpdaterOperationCompletedHandler(object sender, UpdaterOperationCompletedEventArgs e);
}
