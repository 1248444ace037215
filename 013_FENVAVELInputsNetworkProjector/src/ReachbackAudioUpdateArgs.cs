using System;

namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// One block of PCM audio received from the presenting PC on the sound channel, with its format.
    /// </summary>
    public class ReachbackAudioUpdateArgs : EventArgs
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public ushort wBitsPerSample;
        public byte[] data;
    }
}
