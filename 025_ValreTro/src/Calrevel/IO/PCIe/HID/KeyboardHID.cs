/*
 * Turns WPF key events into 8-byte keyboard reports, each wrapped in a DataIOPacket write to the
 * address given at construction. SendKey first passes the event to CheckForModifier, which routes
 * the eight modifier keys to the base class's modifier byte. Any other key is mapped by GetByte to
 * a USB HID usage code and added to or removed from the held-key list. WriteOutKey then builds the
 * report from the modifier byte and that list. Both persist between calls, so every packet carries
 * the whole current key state, and events must arrive in the order the keys changed.
 */
using System.Collections.Generic;
using System.Windows.Input;
using ValreTro.Common;
using Calrevel.IO.Packets.Ubi;

namespace Calrevel.IO.PCIe.HID
{
    /// <summary>
    /// One instance keeps the held-key state for one device address. Sharing an instance between
    /// two keyboards would merge their keys into one report.
    /// </summary>
    public class KeyboardHID : BaseHID
    {
        /// <summary>
        /// Usage codes of the non-modifier keys held now, oldest first. SendKey caps it at six
        /// entries, matching the six key slots of the report.
        /// </summary>
        private readonly List<byte> keys = new List<byte>();

        public KeyboardHID(byte address) : base(address)
        {
        }

        /// <summary>
        /// Each member is a distinct bit, so held modifiers combine by value. For example, LeftCtrl
        /// plus LeftShift is 1 + 2 = 3.
        /// </summary>
        enum Modifiers
        {
            None = 0,
            LeftCtrl = 1,
            LeftShift = 2,
            LeftAlt = 4,
            LeftGUI = 8,
            RightCtrl = 16,
            RightShift = 32,
            RightAlt = 64,
            RightGUI = 128
        }

        /// <summary>
        /// Returns true only for the eight modifier keys, after setting or clearing that key's bit.
        /// SendKey then skips the held-key list for them, so modifiers appear only in byte 0 of the
        /// report and never in the key slots.
        /// </summary>
        private bool CheckForModifier(KeyboardAction action)
        {
            if (action.Key == Key.LeftShift)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.LeftShift);
                else TurnModifierOff((byte)Modifiers.LeftShift);

                return true;
            }

            if (action.Key == Key.LeftCtrl)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.LeftCtrl);
                else TurnModifierOff((byte)Modifiers.LeftCtrl);

                return true;
            }

            if (action.Key == Key.LeftAlt)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.LeftAlt);
                else TurnModifierOff((byte)Modifiers.LeftAlt);

                return true;
            }

            if (action.Key == Key.LWin)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.LeftGUI);
                else TurnModifierOff((byte)Modifiers.LeftGUI);

                return true;
            }

            if (action.Key == Key.RightShift)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.RightShift);
                else TurnModifierOff((byte)Modifiers.RightShift);

                return true;
            }

            if (action.Key == Key.RightCtrl)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.RightCtrl);
                else TurnModifierOff((byte)Modifiers.RightCtrl);

                return true;
            }

            if (action.Key == Key.RightAlt)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.RightAlt);
                else TurnModifierOff((byte)Modifiers.RightAlt);

                return true;
            }

            if (action.Key == Key.RWin)
            {
                if (action.IsKeyDown) TurnModifierOn((byte)Modifiers.RightGUI);
                else TurnModifierOff((byte)Modifiers.RightGUI);

                return true;
            }            

            // Every other key, including ones GetByte cannot map, falls through to normal key
            // handling.
            return false;
        }

        /// <summary>
        /// Applies one key event to the stored state and returns a packet with the full resulting
        /// state. A packet is returned even when the event changes nothing, for example an unmapped
        /// key.
        /// </summary>
        public DataIOPacket SendKey(KeyboardAction action)
        {
            if (!CheckForModifier(action))
            {
                // Zero means the key has no mapping, so the event leaves the held-key list
                // unchanged.
                var code = GetByte(action.Key);

                if (code != 0)
                {                    
                    if (action.IsKeyDown)
                    {
                        // With six keys already held, a seventh key-down drops the oldest. For
                        // example, holding A to F gives [4,5,6,7,8,9]; pressing G (10) removes 4
                        // and leaves [5,6,7,8,9,10]. A repeated key-down for a held key adds its
                        // code a second time.
                        if (keys.Count == 6) keys.RemoveAt(0);
                        keys.Add(code);
                    }
                    else
                    {
                        // List.Remove drops only the first matching entry, so one key-up removes
                        // one copy. A key-up for a code not in the list, such as one already
                        // evicted, changes nothing.
                        keys.Remove(code);
                    }
                }
            }

            // Built from the stored state, not from this event alone, so key-ups also produce a
            // report.
            return WriteOutKey();
        }        

        /// <summary>
        /// Builds the 8-byte report. Byte 0 is the modifier byte, byte 1 stays zero, and bytes 2 to
        /// 7 hold up to six key codes in list order. Unused slots stay zero.
        /// </summary>
        private DataIOPacket WriteOutKey()
        {
            var packet = new DataIOPacket();

            packet.Location = _address;
            packet.NumOfWords = 8;
            packet.ReadFlag = DataIOReadFlag.OperationComplete;
            packet.WriteFlag = DataIOWriteFlag.WriteData;

            // Byte 0 copies _mod from the base class, which holds the bits set by
            // CheckForModifier.
            var rawKey = new byte[8];
            rawKey[0] = _mod;
            rawKey[1] = 0x00;
            rawKey[2] = 0x00;
            rawKey[3] = 0x00;
            rawKey[4] = 0x00;
            rawKey[5] = 0x00;
            rawKey[6] = 0x00;
            rawKey[7] = 0x00;

            // Key codes start at report byte 2, after the modifier byte and the zero byte.
            var location = 2;

            for (int i = 0; i < keys.Count; i++)
            {
                // The guard stops writes past byte 7. SendKey keeps the list at six entries or
                // fewer, so at most bytes 2 to 7 are filled.
                if (location < 8) rawKey[location] = keys[i];
                location++;
            }

            // SetDataBytes copies the report into the packet's data area, at Raw byte 20 onward.
            packet.SetDataBytes(rawKey, 0, 8);

            return packet;
        }

        /// <summary>
        /// Maps a WPF Key to a one-byte keyboard usage code, returning 0 for any key without a
        /// mapping. SendKey treats 0 as "ignore this key".
        /// </summary>
        private byte GetByte(Key key)
        {
            byte byt = 0;

            switch (key)
            {
                // Letters run in order from A = 0x04 to Z = 29, so E = 8 and M = 16.
                case Key.A:
                    { byt = 0x04; break; }
                case Key.AbntC1:
                    { byt = 0; break; }
                case Key.AbntC2:
                    { byt = 0; break; }
                case Key.Add:
                    { byt = 87; break; }
                case Key.Apps:
                    { byt = 0; break; }
                case Key.Attn:
                    { byt = 0; break; }
                case Key.B:
                    { byt = 0x05; break; }
                case Key.Back:
                    { byt = 42; break; }
                case Key.BrowserBack:
                    { byt = 0; break; }
                case Key.BrowserFavorites:
                    { byt = 0; break; }
                case Key.BrowserForward:
                    { byt = 0; break; }
                case Key.BrowserHome:
                    { byt = 0; break; }
                case Key.BrowserRefresh:
                    { byt = 0; break; }
                case Key.BrowserSearch:
                    { byt = 0; break; }
                case Key.BrowserStop:
                    { byt = 0; break; }
                case Key.C:
                    { byt = 0x06; break; }
                case Key.Cancel:
                    { byt = 0; break; }
                case Key.Capital:
                    { byt = 0x39; break; }
                case Key.Clear:
                    { byt = 0; break; }
                case Key.CrSel:
                    { byt = 0; break; }
                case Key.D:
                    { byt = 0x07; break; }
                // D0 gets 0x27, one past D9's 0x26: zero comes after nine in this numbering, while
                // D1 to D9 run from 0x1E to 0x26.
                case Key.D0:
                    { byt = 0x27; break; }
                case Key.D1:
                    { byt = 0x1E; break; }
                case Key.D2:
                    { byt = 0x1F; break; }
                case Key.D3:
                    { byt = 0x20; break; }
                case Key.D4:
                    { byt = 0x21; break; }
                case Key.D5:
                    { byt = 0x22; break; }
                case Key.D6:
                    { byt = 0x23; break; }
                case Key.D7:
                    { byt = 0x24; break; }
                case Key.D8:
                    { byt = 0x25; break; }
                case Key.D9:
                    { byt = 0x26; break; }
                case Key.OemAttn:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.Play:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.OemEnlw:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.NoName:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.Pa1:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.ExSel:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.EraseEof:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.OemCopy:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.OemFinish:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.Zoom:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.OemBackTab:
                    {/*Does not exist in standard US keyboard*/ byt = 0; break; }
                case Key.OemAuto:
                    { byt = 0; break; }
                case Key.DeadCharProcessed:
                    { byt = 0; break; }
                case Key.Decimal:
                    { byt = 99; break; }
                case Key.Delete:
                    { byt = 76; break; }
                case Key.Divide:
                    { byt = 84; break; }
                case Key.Down:
                    { byt = 81; break; }
                case Key.E:
                    { byt = 8; break; }
                case Key.End:
                    { byt = 77; break; }
                case Key.Return :
                    { byt = 88; break; }
                case Key.Escape:
                    { byt = 41; break; }
                case Key.Execute:
                    { byt = 0; break; }
                case Key.F:
                    { byt = 9; break; }
                // F1 to F12 use 58 to 69, and F13 to F24 use a separate run from 104 to 115.
                case Key.F1:
                    { byt = 58; break; }
                case Key.F10:
                    { byt = 67; break; }
                case Key.F11:
                    { byt = 68; break; }
                case Key.F12:
                    { byt = 69; break; }
                case Key.F13:
                    { byt = 104; break; }
                case Key.F14:
                    { byt = 105; break; }
                case Key.F15:
                    { byt = 106; break; }
                case Key.F16:
                    { byt = 107; break; }
                case Key.F17:
                    { byt = 108; break; }
                case Key.F18:
                    { byt = 109; break; }
                case Key.F19:
                    { byt = 110; break; }
                case Key.F2:
                    { byt = 59; break; }
                case Key.F20:
                    { byt = 111; break; }
                case Key.F21:
                    { byt = 112; break; }
                case Key.F22:
                    { byt = 113; break; }
                case Key.F23:
                    { byt = 114; break; }
                case Key.F24:
                    { byt = 115; break; }
                case Key.F3:
                    { byt = 60; break; }
                case Key.F4:
                    { byt = 61; break; }
                case Key.F5:
                    { byt = 62; break; }
                case Key.F6:
                    { byt = 63; break; }
                case Key.F7:
                    { byt = 64; break; }
                case Key.F8:
                    { byt = 65; break; }
                case Key.F9:
                    { byt = 66; break; }
                case Key.FinalMode:
                    { byt = 0; break; }
                case Key.G:
                    { byt = 10; break; }
                case Key.H:
                    { byt = 11; break; }
                case Key.KanaMode:
                    { byt = 0; break; }
                case Key.HanjaMode:
                    { byt = 0; break; }
                case Key.Help:
                    { byt = 0; break; }
                case Key.Home:
                    { byt = 74; break; }
                case Key.I:
                    { byt = 12; break; }
                case Key.ImeAccept:
                    { byt = 0; break; }
                case Key.ImeConvert:
                    { byt = 0; break; }
                case Key.ImeModeChange:
                    { byt = 0; break; }
                case Key.ImeNonConvert:
                    { byt = 0; break; }
                case Key.ImeProcessed:
                    { byt = 0; break; }
                case Key.Insert:
                    { byt = 73; break; }
                case Key.J:
                    { byt = 13; break; }
                case Key.JunjaMode:
                    { byt = 0; break; }
                case Key.K:
                    { byt = 14; break; }
                case Key.L:
                    { byt = 15; break; }
                case Key.LWin :
                    { byt = 227; break; }
                case Key.LaunchApplication1:
                    { byt = 4; break; }
                case Key.LaunchApplication2:
                    { byt = 0; break; }
                case Key.LaunchMail:
                    { byt = 0; break; }
                case Key.Left:
                    { byt = 80; break; }
                case Key.LeftAlt:
                    { byt = 226; break; }
                case Key.LeftCtrl:
                    { byt = 224; break; }
                case Key.LeftShift:
                    { byt = 225; break; }
                case Key.LineFeed:
                    { byt = 0; break; }
                case Key.M:
                    { byt = 16; break; }
                case Key.MediaNextTrack:
                    { byt = 0; break; }
                case Key.MediaPlayPause:
                    { byt = 0; break; }
                case Key.MediaPreviousTrack:
                    { byt = 0; break; }
                case Key.MediaStop:
                    { byt = 0; break; }
                case Key.Multiply :
                    { byt = 85; break; }
                case Key.N:
                    { byt = 17; break; }
                case Key.Next:
                    { byt = 78; break; }
                case Key.None :
                    { byt = 0; break; }
                case Key.NumLock:
                    { byt = 83; break; }
                // NumPad0 is 98, after NumPad9's 97, just as D0 follows D9.
                case Key.NumPad0:
                    { byt = 98; break; }
                case Key.NumPad1:
                    { byt = 89; break; }
                case Key.NumPad2:
                    { byt = 90; break; }
                case Key.NumPad3:
                    { byt = 91; break; }
                case Key.NumPad4:
                    { byt = 92; break; }
                case Key.NumPad5:
                    { byt = 93; break; }
                case Key.NumPad6:
                    { byt = 94; break; }
                case Key.NumPad7:
                    { byt = 95; break; }
                case Key.NumPad8:
                    { byt = 96; break; }
                case Key.NumPad9:
                    { byt = 97; break; }
                case Key.O:
                    { byt = 18; break; }
                case Key.Oem1:
                    { byt = 51; break; }
                case Key.Oem102:
                    {
                        byt = 0; break;
                    }
                case Key.Oem2:
                    { byt = 56; break; }
                case Key.Oem3:
                    { byt = 53; break; }
                case Key.Oem4:
                    { byt = 47; break; }
                case Key.Oem5:
                    { byt = 49; break; }
                case Key.Oem6:
                    { byt = 48; break; }
                case Key.Oem7:
                    { byt = 52; break; }
                case Key.Oem8:
                    { byt = 0; break; }
                case Key.OemClear:
                    { byt = 0; break; }
                case Key.OemComma:
                    { byt = 54; break; }
                case Key.OemMinus:
                    { byt = 45; break; }
                case Key.OemPeriod :
                    { byt = 55; break; }
                case Key.OemPlus:
                    { byt = 46; break; }
                case Key.P :
                    { byt = 19; break; }
                case Key.Prior:
                    { byt = 75; break; }
                case Key.Pause:
                    { byt = 0; break; }
                // Print and Snapshot both map to 70, so the two keys send the same code.
                case Key.Print:
                    { byt = 70; break; }
                case Key.Snapshot:
                    { byt = 70; break; }
                case Key.Q:
                    { byt = 20; break; }
                case Key.R:
                    { byt = 21; break; }
                case Key.RWin :
                    { byt = 231; break; }
                case Key.Right:
                    { byt = 79; break; }
                case Key.RightAlt :
                    { byt = 230; break; }
                case Key.RightCtrl :
                    { byt = 228; break; }                
                case Key.RightShift:
                    { byt = 229; break; }
                case Key.S:
                    { byt = 22; break; }
                case Key.Scroll:
                    { byt = 71; break; }
                case Key.Select:
                    {                 byt = 0; break; }
                case Key.SelectMedia:
                    { byt = 0; break; }
                case Key.Separator:
                    { byt = 0; break; }
                case Key.Sleep:
                    { byt = 0; break; }
                case Key.Space:
                    { byt = 44; break; }
                case Key.Subtract:
                    { byt = 86; break; }
                case Key.System :
                    { byt = 0; break; }
                case Key.T:
                    { byt = 23; break; }
                case Key.Tab :
                    { byt = 43; break; }                
                case Key.U:
                    { byt = 24; break; }
                case Key.Up:
                    { byt = 82; break; }
                case Key.V:
                    { byt = 25; break; }
                case Key.VolumeDown :
                    { byt = 129; break; }
                case Key.VolumeMute:
                    { byt = 0; break; }
                case Key.VolumeUp :
                    { byt = 128; break; }
                case Key.W:
                    { byt = 26; break; }
                case Key.X:
                    { byt = 27; break; }
                case Key.Y:
                    { byt = 28; break; }
                case Key.Z:
                    { byt = 29; break; }
                // Any Key value not listed also yields 0 and is ignored by SendKey.
                default:
                    {
                        byt = 0; break;
                    }
            }

            return byt;
        }
    }
}
