/*
 * Wraps a set-error-info PDU: it copies the parsed headers and reads one little-endian 32-bit
 * error code from the payload. When that read raises a SystemException it returns null.
 */
using System;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    public class SetErrorInfoPDU : Response
    {
        UInt32 errorInfo;
        private SetErrorInfoPDU(Response r) : base(r) { }
        public static SetErrorInfoPDU FromResponse(Response r)
        {
            SetErrorInfoPDU setErrorInfo = new SetErrorInfoPDU(r);
            try
            {
                setErrorInfo.errorInfo = LittleEndian.ReadUInt32(r.PduMemoryStream);
            }
            catch (SystemException se)
            {
                return null;
            }
            return setErrorInfo;
        }

        public uint ErrorInfo { get => errorInfo; set => errorInfo = value; }
    }
}
