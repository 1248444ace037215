/*
 * Maps a fast-path PDU's update code to the parser for that update type. Each parser reads the
 * PDU's update stream and passes the decoded update to RDPProtocol before returning. Only the
 * new-pointer parser receives finalStreamPos. An unknown code is traced at INFO level and returns
 * null, so callers must handle a null result.
 */
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    internal class FastPathUpdateTypeFactory
    {
        public static FastPathUpdateType Create(FastPathPDU fastPathPDU, RDPProtocol rdp, long finalStreamPos)
        {
            // Codes are compared as bytes, so each FastPathUpdateCodes value is cast to byte to
            // match UpdateCode().
            switch (fastPathPDU.UpdateCode())
            {
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_ORDERS:
                return OrderUpdateType.Create(fastPathPDU, rdp);
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_BITMAP:
                return BitmapUpdateDataType.Create(fastPathPDU, rdp);
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_PALETTE:
                return PaletteUpdateType.Create(fastPathPDU, rdp);
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_SYNCHRONIZE:
                return SynchronizeUpdateType.Create(fastPathPDU, rdp);
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_PTR_NULL:
                return SystemPointerHiddenUpdateType.Create(fastPathPDU, rdp);
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_PTR_DEFAULT:
                return SystemPointerDefaultUpdateType.Create(fastPathPDU, rdp);
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_PTR_CACHED:
                return CachedPointerUpdateType.Create(fastPathPDU, rdp);
                case (byte)FastPathUpdateCodes.FASTPATH_UPDATETYPE_PTR_NEW:
                return NewPointerUpdateType.Create(fastPathPDU, rdp, finalStreamPos);
                default:
                    // Tracing is the only action taken for an unknown code; this method reads no
                    // bytes of that update.
                    TraceQueue.TraceOld("Unknown Fast Path PDU type in RDP Protocol.", TracingLevel.INFO, null);
                    return null;
            }            
        }
    }
}
