using System;

namespace VelriTix
{
    /// <summary>
    /// Encoder settings handed to CEncodeSource; ePipeLineType holds an EPipeLineType value.
    /// </summary>
    public struct sInputParams
    {
        public int nWidth;
        public int nHeight;
        public bool bd3dAlloc;
        public bool bUseHWLib;
        public string strSourceDir;
        public string strOutFile;
        public int nNumberOfFrames;
        public string strFileFormat;
        public string strAddress;
        public bool isIPV6;
        public int gopLength;
        public int ePipeLineType;
        /// <summary>Encode bitrate in kbps.</summary>
        public int nBitRate;
    }
}
