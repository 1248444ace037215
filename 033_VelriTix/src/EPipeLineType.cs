using System;

namespace VelriTix
{
    /// <summary>
    /// Kind of native encoder pipeline; only the stitch (video conference) pipeline encodes.
    /// </summary>
    public enum EPipeLineType
    {
        PIPELINE_TYPE_STITCH = 1
    }
}
