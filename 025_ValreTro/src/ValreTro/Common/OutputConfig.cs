/*
 * Writes and reads an output's settings to and from a byte buffer in a fixed binary layout: ID and
 * name, five picture adjustments as floats, five enum settings as single bytes, horizontal and
 * vertical timing values, four flags packed into one byte, and the clip rectangle. Serialize and
 * Deserialize must walk the fields in exactly the same order and width, or every later field is
 * read from the wrong offset. Both advance startIndex by reference, so several records can follow
 * one another in one buffer. No size check is made here, so the caller must supply a large enough
 * buffer.
 */
using System.Runtime.Serialization;

using Calrevel.Common;
using Calrevel.IO;


namespace ValreTro.Common
{
    [DataContract]
    public class OutputConfig : CoreOutputConfigBase
    {

        public virtual void Serialize(byte[] buffer, ref int startIndex)
        {
            buffer.WriteInt(ref startIndex, ID);
            buffer.WriteString(ref startIndex, Name);
            // Picture adjustments are cast to float, so any wider value loses precision on a round
            // trip.
            buffer.WriteFloat(ref startIndex, (float)Brightness);
            buffer.WriteFloat(ref startIndex, (float)Contrast);
            buffer.WriteFloat(ref startIndex, (float)Hue);
            buffer.WriteFloat(ref startIndex, (float)Saturation);
            buffer.WriteFloat(ref startIndex, (float)Gamma);
            // Each enum takes one byte; only values 0..255 survive the cast unchanged.
            buffer[startIndex++] = (byte)Colorspace;
            buffer[startIndex++] = (byte)Eq;
            buffer[startIndex++] = (byte)RefreshRate;
            buffer[startIndex++] = (byte)SyncType;
            buffer[startIndex++] = (byte)Serrations;
            buffer.WriteInt(ref startIndex, HActive);
            buffer.WriteInt(ref startIndex, HTotal);
            buffer.WriteInt(ref startIndex, HFrontPorch);
            buffer.WriteInt(ref startIndex, HSyncWidth);
            buffer.WriteInt(ref startIndex, VActive);
            buffer.WriteInt(ref startIndex, VTotal);
            // From here some vertical values are written as floats and others as ints; Deserialize
            // must mirror each width.
            buffer.WriteFloat(ref startIndex, VFrontPorch);
            buffer.WriteFloat(ref startIndex, VSyncWidth);
            buffer.WriteFloat(ref startIndex, PostEqPulses);
            buffer.WriteInt(ref startIndex, PostSerrationEnd);
            buffer.WriteFloat(ref startIndex, PreEqPulses);
            // Four booleans share one byte: 0x01 IsInterlaced, 0x02 IsFactory, 0x04
            // IsFrameLockEnabled, 0x08 UseAlternateOutputSyncronization; e.g. interlaced with
            // frame lock gives 0x05, and the upper four bits stay zero.
            byte tmp = 0;
            if (IsInterlaced) tmp |= (byte)(0x01);
            if (IsFactory) tmp |= (byte)(0x02);
            if (IsFrameLockEnabled) tmp |= (byte)(0x04);
            if (UseAlternateOutputSyncronization) tmp |= (byte)(0x08);
            buffer[startIndex++] = tmp;
            buffer.WriteRectangle(ref startIndex, Clip);
        }

        public virtual void Deserialize(byte[] buffer, ref int startIndex)
        {
            // Reads back in Serialize's exact order; if the buffer is too short, the direct byte
            // reads throw IndexOutOfRangeException.
            ID = buffer.ReadInt(ref startIndex);
            Name = buffer.ReadString(ref startIndex);
            Brightness = buffer.ReadFloat(ref startIndex);
            Contrast = buffer.ReadFloat(ref startIndex);
            Hue = buffer.ReadFloat(ref startIndex);
            Saturation = buffer.ReadFloat(ref startIndex);
            Gamma = buffer.ReadFloat(ref startIndex);
            Colorspace = (ColorSpace)buffer[startIndex++];
            Eq = (OutputEq)buffer[startIndex++];
            RefreshRate = (VerticalRefreshRate)buffer[startIndex++];
            SyncType = (OutputSyncType)buffer[startIndex++];
            Serrations = (OutputSerrations)buffer[startIndex++];
            HActive = buffer.ReadInt(ref startIndex);
            HTotal = buffer.ReadInt(ref startIndex);
            HFrontPorch = buffer.ReadInt(ref startIndex);
            HSyncWidth = buffer.ReadInt(ref startIndex);
            VActive = buffer.ReadInt(ref startIndex);
            VTotal = buffer.ReadInt(ref startIndex);
            VFrontPorch = buffer.ReadFloat(ref startIndex);
            VSyncWidth = buffer.ReadFloat(ref startIndex);
            PostEqPulses = buffer.ReadFloat(ref startIndex);
            PostSerrationEnd = buffer.ReadInt(ref startIndex);
            PreEqPulses = buffer.ReadFloat(ref startIndex);
            // Any set bit in its mask reads as true; bits above 0x08 are ignored.
            byte tmp = buffer[startIndex++];
            IsInterlaced = (tmp & 0x01) > 0;
            IsFactory = (tmp & 0x02) > 0;
            IsFrameLockEnabled = (tmp & 0x04) > 0;
            UseAlternateOutputSyncronization = (tmp & 0x08) > 0;
            Clip = buffer.ReadRectangle(ref startIndex);
        }
    }
}
