using System;

namespace VelriTix
{
    /// <summary>
    /// The last encoded frame as the native pipeline describes it.
    /// </summary>
    public struct sEncodedaData
    {
    }
}
