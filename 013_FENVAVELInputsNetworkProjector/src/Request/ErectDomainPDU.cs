using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    //
    // PART 1: x224 data (3 bytes)
    //
    public class ErectDomainPDU : Request
    {
        // TPKT Header  4 bytes
        // 03 Version 
        // 00 reserved
        // 2 bytes length  - length is to be custom calculated based on remaining payload
        // DT (X.224 HEADER)
        byte x224LengthIndicator         = 0x02;
        byte x224Type                    = 0xF0;
        byte x224EOT                     = 0x80;
        /// <summary>
        /// One request byte followed by two 2-byte fields.
        /// </summary>
        byte erectDomainRequest          = 0x4;
        byte[] erectDomainRequestSubHeight   = new byte[] { 1,0 };
        byte[] erectDomainRequestSubInterval = new byte[] { 1,0 };

        public static ErectDomainPDU Create()
        {
            return new ErectDomainPDU();
        }

        ///
        /// Returns the total length of the message including all record headers.
        ///
        public override ushort RequestLength()
        {
            // 4 = 3 X.224 bytes + the request byte; the total is 8 bytes plus the base header.
            return (ushort)(/* headers */ 4 + this.erectDomainRequestSubHeight.Length + this.erectDomainRequestSubInterval.Length + base.RequestLength());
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
            ms.WriteByte(this.erectDomainRequest);
            ms.Write(this.erectDomainRequestSubHeight, 0, erectDomainRequestSubHeight.Length);
            ms.Write(this.erectDomainRequestSubInterval, 0, erectDomainRequestSubInterval.Length);
        }
    }
}
