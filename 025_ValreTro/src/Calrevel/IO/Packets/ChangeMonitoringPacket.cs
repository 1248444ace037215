/*
 * A Packet whose data-word setter records in DataChanged whether any stored word's bytes were
 * actually changed. This lets a caller tell whether writing a whole set of values altered the
 * packet.
 */
using System;
using Calrevel.Runtime.Serialization;

namespace Calrevel.IO.Packets
{
    [Serializable]
    public class ChangeMonitoringPacket : Packet
    {
        /// <summary>
        /// Once true, it stays true until a caller sets it back to false. The indexer only ever
        /// sets it to true.
        /// </summary>
        public bool DataChanged { get; set; }

        public ChangeMonitoringPacket(PacketType type) : base(type)
        {
        }

        [RegularXmlSerializable(false)]
        public override ushort this[int index]
        {
            get
            {
                int dataStart = index * 2 + HEADERBYTES;
                return (ushort)(Raw[dataStart] | (Raw[dataStart + 1] << 8));
            }
            set
            {
                // After the first change, writes skip the comparison and store the value directly.
                if (DataChanged)
                {
                    Raw[index * 2 + HEADERBYTES] = (byte)value;
                    Raw[index * 2 + HEADERBYTES + 1] = (byte)(value >> 8);
                }
                else
                {
                    // Writing the value already stored leaves DataChanged false. For example,
                    // storing 0x1234 over bytes 0x34, 0x12 does not count as a change.
                    if (Raw[index * 2 + HEADERBYTES] != (byte)value || Raw[index * 2 + HEADERBYTES + 1] != (byte)(value >> 8))
                    {
                        Raw[index * 2 + HEADERBYTES] = (byte)value;
                        Raw[index * 2 + HEADERBYTES + 1] = (byte)(value >> 8);
                        DataChanged = true;
                    }
                }
            }
        }
    }
}
