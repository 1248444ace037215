using System;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Request
{
    /// <summary>
    /// Sends a Channel Join Request to our server for the give channel ID.
    /// 
    /// For 3389 there is 1003 (you may want more channels for eg rail channel).
    /// 
    /// Part of the network initialization state of the protocol.
    /// </summary>
    public class ChannelJoinPDU : Request
    {    
        /// <summary>
        /// Eight bytes follow the base header: four single bytes and then two big-endian words.
        /// </summary>
        byte x224LengthIndicator = 0x02;				        // Length indicator. Since there are no additional variable header fields, length is 0x02.
        byte x224Type = 0xF0;       					        // DT PDU type (1111 XXXX where XXXX = 0000 for normal transfer).
        byte x224EOT = 0x80;							        // Normal transfer, EOT = 1
        byte channelJoinRequest = 0x38;                         // MCS_CHANNEL_JOIN_REQUEST (111000XX where XX = UserData present (11) or not (00))
        ushort initiator;                                       // 16 BIT - MSC created initiator value.
        ushort channelId;                                       // 16 BIT - Request initiate channel with given Id

        /// <summary>
        /// Create a Channel Join Request for the specified channel ID.
        /// </summary>
        /// <param name="initiator">MSC created initiator value.</param>
        /// <param name="channelId">ChannelId to request access to.</param>
        /// <returns></returns>
        public static ChannelJoinPDU Create(ushort initiator, ushort channelId)
        {
            // The initiator is the user id returned by the attach user step, so that step must
            // finish before a join is built.
            return new ChannelJoinPDU() { initiator = initiator, channelId = channelId };
        }

        /// <summary>
        /// Length of the request
        /// </summary>
        /// <returns></returns>
        public override ushort RequestLength() { return (ushort)(8 + base.RequestLength()); }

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
            base.Serialize(ms);
            ms.WriteByte(x224LengthIndicator);
            ms.WriteByte(x224Type);
            ms.WriteByte(x224EOT);
            ms.WriteByte(channelJoinRequest);
            // The MCS fields are big-endian, unlike the little-endian RDP payload sent later.
            BigEndian.WriteUInt16(initiator, ms);
            BigEndian.WriteUInt16(channelId, ms);
        }
    }
}
