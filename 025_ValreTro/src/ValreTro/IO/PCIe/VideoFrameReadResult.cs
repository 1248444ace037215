using System;
using System.Linq;
using Calrevel.IO.Packets.Ubi;

namespace ValreTro.IO.PCIe
{
    /// <summary>
    /// Outcome of one frame read. The detected size and connection fields are only filled when the
    /// result is built from a status packet.
    /// </summary>
    public class VideoFrameReadResult
    {
        /// <summary>Boolean flag indicating whether or not the frame read was successful (or failed)</summary>
        public bool Success { get; set; }

        /// <summary>Sets the channel 1 (input 1) video frame vertical frame size</summary>
        public int DetectedVActive { get; set; }

        /// <summary>Sets the channel 1 (input 1) video frame horizontal frame size</summary>
        public int DetectedHActive { get; set; }

        /// <summary>Sets the detected input connected value for channel 1 (input 1)</summary>
        public Boolean IsConnectionDetected { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFrameReadResult"/> class.
        /// </summary>
        public VideoFrameReadResult()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFrameReadResult"/> class with a specified
        /// success or fail flag.
        /// </summary>
        /// <param name="success">Success or fail flag to initialize to.</param>
        public VideoFrameReadResult(bool success)
        {
            Success = success;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFrameReadResult"/> class with a specified
        /// success or fail flag and copies data from a UbiStatus packet.
        /// </summary>
        /// <param name="success">Success or fail flag to initialize to.</param>
        /// <param name="copyFrom">The UbiStatusPacket to copy the data from</param>
        /// <param name="channelIndex">The index of the channel to save the status data for</param>
        public VideoFrameReadResult(bool success, UbiStatusPacket copyFrom, int channelIndex) : this(success)
        {
            CopyFrom(copyFrom, channelIndex);
        }

        /// <summary>
        /// Copies the data from the <paramref name="copyFrom"/> <see cref="UbiStatusPacket"/> instance.
        /// </summary>
        /// <param name="copyFrom">The UbiStatusPacket to copy the data from.</param>
        /// <param name="channelIndex">The index of the channel to save the status data for.</param>
        public void CopyFrom(UbiStatusPacket copyFrom, int channelIndex)
        {
            if (channelIndex == 0)
            {
                IsConnectionDetected = copyFrom.Input1IsConnectionDetected;
                DetectedHActive = copyFrom.Input1DetectedHActive;
                DetectedVActive = copyFrom.Input1DetectedVActive;
            }
            else
            {
                if (channelIndex == 1)
                {
                    IsConnectionDetected = copyFrom.Input2IsConnectionDetected;
                    DetectedHActive = copyFrom.Input2DetectedHActive;
                    DetectedVActive = copyFrom.Input2DetectedVActive;
                }
                else
                {
                    throw new ArgumentException("An invalid channel index was specified.  Only values 0 or 1 are permitted", "channelIndex");
                }
            }
        }

        /// <summary>
        /// Gets an instance of a <see cref="VideoFrameReadResult"/> object with the
        /// <see cref="Success"/> property set to false.
        /// </summary>
        public static VideoFrameReadResult Failed
        {
            get
            {
                return new VideoFrameReadResult(false);
            }
        }
    }
}
