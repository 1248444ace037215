/*
 * Builds the fixed five-byte X.224 data PDU: the three-byte header followed by two request bytes.
 * Create just constructs it, and the length and layout never vary.
 */
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    //
    // PART 1: x224 (3 bytes)
    // 
    public class DisconnectUltimatumPDU : Request
    {
        #region x224 data
        byte x224LengthIndicator          = 0x02;
        byte x224Type                     = 0xF0;
        byte x224EOT                      = 0x80;
        #endregion
        /// <summary>
        /// Written after the X.224 header and counted by request.Length in RequestLength.
        /// </summary>
        byte[] request                    = new byte[] { 0x21, 0x80 };

        public static DisconnectUltimatumPDU Create()
        {
            return new DisconnectUltimatumPDU();
        }

        ///
        /// Returns the total length of the message including all record headers.
        ///
        public override ushort RequestLength()
        {
            // 3 + 2 = 5 bytes, plus the base header.
            return (ushort)(/* headers */ 3 + request.Length + base.RequestLength());
        }

        public override byte[] AsBytes()
        {
            byte[] b = new byte[this.RequestLength()];
            MemoryStream ms = new MemoryStream(b);
            this.Serialize(ms);
            return b;
        }
        public override void Serialize(MemoryStream ms)
        {
            base.Serialize(ms);
            ms.WriteByte(this.x224LengthIndicator);
            ms.WriteByte(this.x224Type);
            ms.WriteByte(this.x224EOT);
            ms.Write(this.request, 0, request.Length);
        }
    }
}
