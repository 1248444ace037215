/*
 * Turns mirroring events into H264 frames: codec data becomes a frame passed with true and
 * numbered -1, followed by the audio-starting notice; mirror data becomes a timestamped frame
 * passed with false; a black frame switches to BlackScreenState.
 */
namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class MirroringState : StateBase
    {
        public override void OnBlackFrame()
        {
            Context.MoveToState<BlackScreenState>();
        }

        public override void OnMirroringCodec(CodecData codecData)
        {
            var airMediaData = new H264Frame {Media = codecData.Data, TimestampsValid = true, FrameNumber = -1};
            OnMediaDataAvaliable(airMediaData, true);
            Context.OnAudioStarting();
        }

        public override void OnMirroringData(MirrorData mirrorData)
        {
            // The timestamp is cast to long before it is multiplied, so the product stays in long,
            // e.g. 1500 ms gives 1500000.
            var airMediaData = new H264Frame
            {
                Media = mirrorData.Data,
                TimeStamp = (long) mirrorData.TimestampMs*1000,
                IsDataComplete = true,
                TimestampsValid = true
            };

            OnMediaDataAvaliable(airMediaData, false);
        }
    }
}
