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
        TCP }
}
