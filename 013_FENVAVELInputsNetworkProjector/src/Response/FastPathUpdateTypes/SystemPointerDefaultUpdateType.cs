/*
 * Builds a default system pointer update that holds only the protocol reference. Create parses no
 * fields from the fast-path update stream.
 */
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    public class SystemPointerDefaultUpdateType : FastPathUpdateType
    {
        public static SystemPointerDefaultUpdateType Create(FastPathPDU fastPathPDU, RDPProtocol rdp)
        {
            var messageType = new SystemPointerDefaultUpdateType() { rdp = rdp };
            var fastPathUpdateData = fastPathPDU.FastPathUpdateStream();
            return messageType;
        }
    }
}
