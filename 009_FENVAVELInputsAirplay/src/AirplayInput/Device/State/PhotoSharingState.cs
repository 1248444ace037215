/*
 * Decodes each shown photo into an uncompressed frame and passes it on through the context. Other
 * commands fall through to StateBase, so a photo shown while already in this state is decoded here
 * rather than causing a state switch.
 */
using System.Drawing;
using FENVAVEL.Inputs;

namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class PhotoSharingState : StateBase
    {
        private readonly IUncompressedVideoFrameFactory _uncompressedVideoFrameFactory;

        public PhotoSharingState(IUncompressedVideoFrameFactory uncompressedVideoFrameFactory)
        {
            _uncompressedVideoFrameFactory = uncompressedVideoFrameFactory;
        }

        public override void OnShowPhoto(PhotoData photoData)
        {
            // Inside the callback, the frame's size is reported as the resolution before the frame
            // itself is delivered.
            _uncompressedVideoFrameFactory.MakeUncompressedVideoFrame(photoData.Data, frame =>
            {
                Context.OnSetResolution(new Size(frame.Width, frame.Height));
                Context.OnPhotoDataAvaliable(frame);
            });
        }
    }
}
