/*
 * Plain mutable holder for an encoder job's source ID, HActive, VActive, FPS and RTSP endpoint
 * string.
 */
namespace ValreTro.Roles.Encoder
{
    public class EncoderJobInfo
    {
        public int InputSourceID { get; set; }
        public int HActive { get; set; }
        public int VActive { get; set; }
        public int FPS { get; set; }
        public string RTSPServerEndPoint { get; set; }

        public EncoderJobInfo()
        {
        }
    }
}
