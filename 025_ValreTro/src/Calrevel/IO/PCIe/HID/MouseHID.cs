/*
 * Turns WPF cursor actions into 6-byte absolute-position pointer reports, each wrapped in a
 * DataIOPacket write to the address given at construction. MouseCommand sets or clears all five
 * button bits in the base class's modifier byte from the action. SendAction then scales the
 * position to the display size and adds the wheel direction.
 */
using FENVAVEL.Logging;
using ValreTro.Common;
using Calrevel.IO.Packets.Ubi;
using System;

namespace Calrevel.IO.PCIe.HID
{
    public class MouseHID : BaseHID
    {
        public MouseHID(byte address)  : base (address)
        { }

        /// <summary>
        /// Each button is a distinct bit in report byte 0, so several buttons held at once add up.
        /// For example, left plus right is 3.
        /// </summary>
        enum Modifiers
        {
            None = 0,
            Button1 = 1, //Left
            Button2 = 2, //Right
            Button3 = 4, //Center
            Button4 = 8, //Button4
            Button5 = 16 //Button5
        }

        /// <summary>
        /// Every call rewrites all five button bits from the action, so no button state carries
        /// over from an earlier call.
        /// </summary>
        public DataIOPacket MouseCommand(CursorAction action, int displayWidth, int displayHeight)
        {
            if (action.LeftButtonDown) TurnModifierOn((byte)Modifiers.Button1);
            else TurnModifierOff((byte)Modifiers.Button1);

            if (action.RightButtonDown) TurnModifierOn((byte)Modifiers.Button2);
            else TurnModifierOff((byte)Modifiers.Button2);

            if (action.MiddleButtonDown) TurnModifierOn((byte)Modifiers.Button3);
            else TurnModifierOff((byte)Modifiers.Button3);

            if (action.Button4Down) TurnModifierOn((byte)Modifiers.Button4);
            else TurnModifierOff((byte)Modifiers.Button4);

            if (action.Button5Down) TurnModifierOn((byte)Modifiers.Button5);
            else TurnModifierOff((byte)Modifiers.Button5);

            return SendAction(action.Position.X, action.Position.Y, action.WheelDelta, displayWidth, displayHeight);
        }

        /// <summary>
        /// Report layout: byte 0 holds the buttons, bytes 1–2 hold X and bytes 3–4 hold Y (both
        /// little-endian), and byte 5 holds the wheel.
        /// </summary>
        private DataIOPacket SendAction(double x, double y, double wheelMouse, int displayWidth, int displayHeight)
        {
            // A zero dimension would make the scaling below divide by zero, so 1920x1080 is used
            // and an error is traced.
            if ((displayWidth == 0) || (displayHeight == 0))
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "Supplied display resolution of {0}x{1} is invalid.  Setting defaults of 1920x1080", displayWidth, displayHeight);
                displayWidth = 1920;
                displayHeight = 1080;
            }

            var packet = new DataIOPacket
            {
                Location = _address,
                NumOfWords = 3,
                ReadFlag = DataIOReadFlag.OperationComplete,
                WriteFlag = Packets.Ubi.DataIOWriteFlag.WriteData,
            };                       
            
            var data = new byte[6];
            data[0] = _mod;
            // Position is scaled to 0..0x7FFF of the display size. For example, x = 960 on a width
            // of 1920 gives 0.5 × 32767 = 16383.5, which Math.Round rounds to even: 16384, or
            // 0x4000.
            var newX = (ushort)Math.Round(((float)x / (float)displayWidth) * 0x07FFF); 
            var newY = (ushort)Math.Round(((float)y / (float)displayHeight) * 0x07FFF);

            // Low byte first. For 0x4000, byte 1 gets 0x00 and byte 2 gets 0x40.
            data[01] = (byte)newX;
            data[02] = (byte)(newX >> 8);
            data[03] = (byte)newY;
            data[04] = (byte)(newY >> 8);

            data[5] = 0x00;

            // Only the wheel's direction is sent, not its size. Any positive delta, such as 120,
            // gives 0x01; any negative delta gives 0xFF, which is −1 as a signed byte; zero gives
            // 0.
            if (wheelMouse != 0.0)
            {
                if (wheelMouse > 0)
                {
                    data[5] = 0x01;                    
                }
                else
                {
                    
                    data[5] = 0xFF;
                }
            }
                
            packet.SetDataBytes(data, 0, 6);

            return packet;
        }
    }
}
