using System;

namespace ValreTro.Roles.Encoder
{
    /// <summary>
    /// Raised when the encoder role's performance counters cannot be opened and need the system's
    /// counter registry rebuilt.
    /// </summary>
    public delegate void ResetPerformanceCountersEventHandler(object sender, EventArgs e);
}
