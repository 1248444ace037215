using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    /// <summary>
    /// Sends to the server to request that they send back a Attach User Confirm PDU.
    /// 
    /// The PDU is a RDP level x224 message.
    /// </summary>
    public class AttachUserPDU : Request
    {    
        byte x224LengthIndicator = 0x02;                        // Length indicator. Since there are no additional variable header fields, length is 0x02.
        byte x224Type = 0xF0;                                   // DT PDU type (1111 XXXX where XXXX = 0000 for normal transfer).
        byte x224EOT = 0x80;                                    // Normal transfer, EOT = 1
        byte attachUserRequest = 0x28;                          // MCS_ATTACH_USER_REQUEST (101000XX where XX = UserData present (11) or not (00))

        // T.122 APPLICATION 10

        public static AttachUserPDU Create()
        {
            // Every field is fixed, so each instance serializes to the same four bytes after the
            // base header.
            return new AttachUserPDU();
        }

        /// <summary>
        /// Length of the request
        /// </summary>
        /// <returns></returns>
        public override ushort RequestLength() { return (ushort)(4 + base.RequestLength()); }

        /// <summary>
        /// Serialize the PDU to bytes.
        /// </summary>
        /// <returns></returns>
        public override Byte[] AsBytes()
        {
            // The buffer is sized from RequestLength, so any byte added to Serialize must also be
            // counted there, or the fixed MemoryStream throws when it runs out of room.
            Byte[] pduBytes = new Byte[RequestLength()];
            MemoryStream ms = new MemoryStream(pduBytes);
            Serialize(ms);
            return pduBytes;
        }

        /// <summary>
        /// Serialize the PDU to the specified stream.
        /// </summary>
        /// <param name="ms">Stream to serialze the PDU to.</param>
        public override void Serialize(MemoryStream ms)
        {
            // The base header goes first and its length is already part of RequestLength.
            base.Serialize(ms);
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);
            ms.WriteByte(attachUserRequest);
        }


    }
}
