/*
 * Builds a hidden system pointer update that holds only the protocol reference. Create parses no
 * fields from the fast-path update stream.
 */
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    public class SystemPointerHiddenUpdateType : FastPathUpdateType
    {
        public static SystemPointerHiddenUpdateType Create(FastPathPDU fastPathPDU, RDPProtocol rdp)
        {
            var messageType = new SystemPointerHiddenUpdateType() { rdp = rdp };
            var fastPathUpdateData = fastPathPDU.FastPathUpdateStream();
            return messageType;
        }
    }
}
