using System;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    public class DeactivateALLPDU : Response
    {
        uint shareId;
        ushort lengthSourceDescriptor;
        byte[] sourceDescriptor;

        private DeactivateALLPDU(Response r) : base(r) { }

        public static DeactivateALLPDU FromResponse(Response r)
        {
            DeactivateALLPDU dap = new DeactivateALLPDU(r);
            try
            {
                dap.shareId = LittleEndian.ReadUInt32(r.PduMemoryStream);
                dap.lengthSourceDescriptor = LittleEndian.ReadUInt16(r.PduMemoryStream);
                dap.sourceDescriptor = new byte[(int)dap.lengthSourceDescriptor];
                r.PduMemoryStream.Read(dap.sourceDescriptor, 0, (int)dap.lengthSourceDescriptor);
            }
            catch (SystemException)
            {
                return null;
            }

            return dap;
        }
    }
}
