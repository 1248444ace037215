/*
 * Parses the extended logon-info body of a save-session-info PDU: a 16-bit length and a 32-bit
 * presence mask. Optional auto-reconnect and error-notification blocks follow, chosen by mask bits
 * 0x1 and 0x2, and a fixed 570 bytes are skipped at the end. A SystemException during reading
 * makes FromResponse return null.
 */
using System;
using System.IO;
using System.Runtime;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
	/// <summary>
	/// Save Session Logon Info Extended.
	/// </summary>
	public class SaveSessionLogonInfoExtended : Response
	{		
		UInt16 length;
		UInt32 fieldsPresent;
		ServerAutoReconnect sar;
		ErrorNotificationType ent;

		private SaveSessionLogonInfoExtended(Response r) : base(r) { }
		public static SaveSessionLogonInfoExtended FromResponse(Response r)
		{
			SaveSessionLogonInfoExtended save = new SaveSessionLogonInfoExtended(r);
			try
			{
				save.length = LittleEndian.ReadUInt16(r.PduMemoryStream);
				save.fieldsPresent = LittleEndian.ReadUInt32(r.PduMemoryStream);

                //Server Auto Reconnect Flag
                if ((save.fieldsPresent & 0x00000001) == 0x00000001)
				{
					// Each present block is preceded by 4 bytes that are read and discarded, so
					// the block parser starts at its own fields. With bit 0x1 this block consumes
					// 4 + 28 bytes.
					LittleEndian.ReadUInt32(r.PduMemoryStream); //Padding 4 Byte
					save.sar = ServerAutoReconnect.FromStream(r.PduMemoryStream);
				}

                //LOGON_ERRORS_INFO_PRESENT_IN_CLIENT_SAVE_SESSION_INFO_PACKET
                if ((save.fieldsPresent & 0x00000002) == 0x00000002)
				{
					LittleEndian.ReadUInt32(r.PduMemoryStream); //Padding 4 Byte
					// With bit 0x2 this consumes 4 + 8 bytes, after the auto-reconnect block if
					// that was also present.
					save.ent = ErrorNotificationType.FromStream(r.PduMemoryStream);
				}
				// The skip happens whatever the mask. MemoryStream.Seek past the end does not
				// throw, so a short body still returns the object.
				r.PduMemoryStream.Seek(570 /*Padding 570 Byte*/, SeekOrigin.Current);
				
			}
			catch (SystemException se)
			{
				return null;
			}
			return save;
		}
		/// <summary>
		/// Reads three 32-bit little-endian fields and then 16 raw bytes, 28 bytes in all.
		/// </summary>
		private class ServerAutoReconnect
		{
			UInt32 cbLen;
			UInt32 version;
			UInt32 logonId;
			byte[] arcRandomBits; //16!
			public static ServerAutoReconnect FromStream(MemoryStream ms)
			{
				ServerAutoReconnect sar = new ServerAutoReconnect();
				sar.cbLen = LittleEndian.ReadUInt32(ms);
				sar.version = LittleEndian.ReadUInt32(ms);
				sar.logonId = LittleEndian.ReadUInt32(ms);
				sar.arcRandomBits = new byte[16];
				ms.Read(sar.arcRandomBits, 0, sar.arcRandomBits.Length);
				return sar;
			}
		}
		/// <summary>
		/// Reads two 32-bit little-endian values, 8 bytes.
		/// </summary>
		private class ErrorNotificationType
		{
			UInt32 type;
			UInt32 data;
			public static ErrorNotificationType FromStream(MemoryStream ms)
			{
				return new ErrorNotificationType
				{
					type = LittleEndian.ReadUInt32(ms),
					data = LittleEndian.ReadUInt32(ms)
				};
			}
		}
	}
}
