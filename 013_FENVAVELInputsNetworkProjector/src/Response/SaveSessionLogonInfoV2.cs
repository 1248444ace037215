/*
 * Parses a version-2 logon info body: five fixed fields, a fixed 558-byte skip, then the domain
 * and user name. These are decoded as UTF-16 little-endian text, with their byte counts taken from
 * cbDomain and cbUserName. Both counts are checked against the bytes left in the stream before any
 * array is allocated. An overrun or a SystemException returns null.
 */
using System;
using System.IO;
using System.Text;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    /// <summary>
    /// Save Session Logon Info Version 2. Little Endian is Used for Flags and Info Type fields.
    /// </summary>
    public class SaveSessionLogonInfoV2 : Response
    {
        UInt16 version;
        UInt32 size;
        UInt32 sessionId;
        UInt32 cbDomain;
        UInt32 cbUserName;
        string domain;
        string userName;
        private SaveSessionLogonInfoV2(Response r) : base(r) { }

        public static SaveSessionLogonInfoV2 FromResponse(Response r)
        {
            SaveSessionLogonInfoV2 save = new SaveSessionLogonInfoV2(r);
            try
            {
                save.version = LittleEndian.ReadUInt16(r.PduMemoryStream); //Version(v2 uses 1)
                save.size = LittleEndian.ReadUInt32(r.PduMemoryStream);
                save.sessionId = LittleEndian.ReadUInt32(r.PduMemoryStream);
                save.cbDomain = LittleEndian.ReadUInt32(r.PduMemoryStream);
                save.cbUserName = LittleEndian.ReadUInt32(r.PduMemoryStream);
                r.PduMemoryStream.Seek(558/*520 + 32 + 6*/, SeekOrigin.Current);

                long remaining = r.PduMemoryStream.Length - r.PduMemoryStream.Position;
                // The user-name test subtracts rather than adds, so two large counts cannot sum
                // past the range. For example, 40 remaining with cbDomain 20 rejects cbUserName
                // 24, because 24 > 20.
                if (save.cbDomain > remaining || save.cbUserName > remaining - save.cbDomain)
                {
                    return null;
                }

                // The int casts stay in range because both counts were bounded by the remaining
                // stream length above.
                byte[] byteDomian = new byte[(int)save.cbDomain];
                r.PduMemoryStream.Read(byteDomian, 0, byteDomian.Length);
                byte[] byteUserName = new byte[(int)save.cbUserName];
                r.PduMemoryStream.Read(byteUserName, 0, byteUserName.Length);
                // The default UnicodeEncoding decodes UTF-16 little-endian, two bytes per
                // character, so a count of 12 yields 6 characters.
                UnicodeEncoding unicode = new UnicodeEncoding();
                save.domain = unicode.GetString(byteDomian);
                save.userName = unicode.GetString(byteUserName);
            }
            catch (SystemException se)
            {
                return null;
            }
            return save;
        }
    }
}
