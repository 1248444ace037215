using System.Collections.Generic;

namespace ValreTro.Roles.Encoder
{
    /// <summary>
    /// Names of the encoder role's performance counters.
    /// </summary>
    public static class PerfMonCreator
    {
        /// <summary>
        /// The counters of one board input's frame interrupts; channelIndex 0 is input 1.
        /// </summary>
        public static List<string> GetPerfMonNamesForInterrupt(int channelIndex)
        {
            return new List<string> { string.Format("Input {0} Interrupts", channelIndex + 1) };
        }

        /// <summary>
        /// The counters of one source's encoded frames.
        /// </summary>
        public static List<string> GetPerfMonNamesForEncode(int sourceIndex)
        {
            return new List<string> { string.Format("Source {0} Encoded Frames", sourceIndex) };
        }
    }
}
