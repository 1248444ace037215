using System;

namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// Parts of the board an update covers; one request can name several.
    /// </summary>
    [Flags]
    public enum UpdateTarget
    {
        MainFlash = 0x01,
        BackupFlash = 0x02,
        CPLD = 0x04,
        USB = 0x08,
        Logo = 0x10,
        Network = 0x20,
    }
}
