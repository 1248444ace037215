using System;
using System.Net.Sockets;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    /// <summary>
    /// Play Sound
    /// Play Sound PDU Data (TS_PLAY_SOUND_PDU_DATA): the duration and frequency of a sound
    /// the server asks the client to play.
    /// </summary>
    public class PlaySoundPDU : Response
    {
        public static PlaySoundPDU FromResponse(Response r)
        {
            PlaySoundPDU playSound = new PlaySoundPDU(); // not used really but needed for dispatch
            try
            {
                MemoryStream ms = r.PduMemoryStream;
                LittleEndian.ReadUInt32(ms);
                LittleEndian.ReadUInt32(ms);
            }
            catch (SystemException)
            {
                return null;
            }

            return playSound;
        }
    }
}
