/*
 * Builds the X.224 connection request that carries a fixed text cookie and an RDP negotiation
 * request. Create works out the single-byte X.224 length from the variable-length cookie.
 * RequestLength adds that length to the byte itself and the base header, and Serialize writes the
 * fields in the same order the length was counted.
 */
using System.IO;
using System.Text;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    //
    // PART 1: x224 data (7bytes)
    //
    public class ConnectionRequestPDU : Request
    {
        /// <summary>
        /// Counts the bytes after this length byte. Create sets it, and the constructor alone
        /// leaves it at 0.
        /// </summary>
        byte x224Length = 0;
        byte x224Marker                   = 0xE0;
        ushort x224DestinationReference   = 0;
        ushort x224SourceReference        = 0;
        byte x224ClassOption              = 0;
        static string cookie              = "Cookie: mstshash=demouser\r\n";
        byte rdpNegReqType                = 1;
        byte rdpNegReqFlags               = 0;
        ushort rdpNegReqLength            = 8;
        uint rdpNegReqRequestedProtocols  = 0;
        System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();

        ///
        /// Main function that creates the user side packet during connection
        ///
        public static ConnectionRequestPDU Create()
        {
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            // Variable length arguments within the RDP Connection Request are here accounted for: cookie.
            int length = 6+asciiEncoding.GetByteCount(ConnectionRequestPDU.cookie) + /* rdpNegReqType */ 1 + /* rdpNegReqFlags */ 1 + /* rdpNegReqLength */ 2 + /* rdpNegReqRequestedProtocols */ 4;
            // The X.224 length is one byte, so a cookie that pushes the total to 255 or more makes
            // Create return null, and callers must check for it.
            if (length < 255)
                return new ConnectionRequestPDU() { x224Length = (byte)length };
            else
                return null;
        }

        ///
        /// Returns the number of bytes that this record bundle compromises
        ///
        public override ushort RequestLength()
        {
            // The +1 counts the length byte itself, which x224Length excludes.
            return (ushort)(this.x224Length + 1 /* the length of X224Length */ + base.RequestLength());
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
            ms.WriteByte(this.x224Length);

            ms.WriteByte(this.x224Marker);
            LittleEndian.WriteUInt16(this.x224DestinationReference, ms);
            LittleEndian.WriteUInt16(this.x224SourceReference, ms);
            ms.WriteByte(this.x224ClassOption);
            // The cookie's CRLF ends it on the wire, and no length prefix is written.
            ms.Write(asciiEncoding.GetBytes(ConnectionRequestPDU.cookie), 0, asciiEncoding.GetByteCount(cookie));
            ms.WriteByte(this.rdpNegReqType);
            ms.WriteByte(this.rdpNegReqFlags);
            LittleEndian.WriteUInt16(this.rdpNegReqLength, ms);
            LittleEndian.WriteUInt32(this.rdpNegReqRequestedProtocols, ms);
        }

    }
}
