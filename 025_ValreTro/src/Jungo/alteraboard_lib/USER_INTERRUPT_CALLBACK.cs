using System;

namespace Jungo.alteraboard_lib
{
    /// <summary>
    /// User callback run from the interrupt handler with the pending-source bits it read.
    /// </summary>
    public delegate void USER_INTERRUPT_CALLBACK(ALTERABOARD_Device pDev, UInt32 intStatus);
}
