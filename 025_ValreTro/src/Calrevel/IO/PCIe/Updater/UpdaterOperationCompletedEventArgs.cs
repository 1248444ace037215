/*
 * Event data saying whether a finished updater operation needs a reboot or a power-off.
 */
using System;

namespace Calrevel.IO.PCIe.Updater
{
    public class UpdaterOperationCompletedEventArgs : EventArgs
    {
        public bool IsRebootRequired { get; set; }
        public bool IsPowerOffRequired { get; set; }
    } //Class:UpdaterOperationCompletedEventArgs
}
