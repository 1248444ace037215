/*
 * Builds a synchronize update that holds only the protocol reference. Create parses no payload
 * fields from the PDU's fast-path update stream.
 */
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    public class SynchronizeUpdateType : FastPathUpdateType
    {
        public static SynchronizeUpdateType Create( FastPathPDU fastPathPDU, RDPProtocol rdp)
        {
            var synchronizeUpdateMsg = new SynchronizeUpdateType() { rdp = rdp };
            var fastPathUpdateData = fastPathPDU.FastPathUpdateStream();
            return synchronizeUpdateMsg;
        }
    }
}
