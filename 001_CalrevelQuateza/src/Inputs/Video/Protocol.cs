using System.Diagnostics.CodeAnalysis;

namespace Calrevel.Quateza.Inputs.Video
{
    /// <summary>
    /// specifies a capturing protocol
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "UDP")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "TCP")]  
    public enum Protocol { 
        /// <summary>
        /// UDP
        /// </summary>
        UDP, 
        /// <summary>
        /// TCP
        /// </summary>
        TCP,
        /// <summary>
        /// H.264 video, asked of screen projector clients
        /// </summary>
        H264,
        /// <summary>
        /// H.265 video, asked of screen projector clients
        /// </summary>
        H265 }
}
