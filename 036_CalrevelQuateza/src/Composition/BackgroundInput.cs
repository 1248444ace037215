/*
 * A non-user input source named "Background" that always starts successfully, ignores audio
 * enabling and offers a video-frame event.
 */
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using System.Windows.Threading;

namespace Calrevel.Quateza.Composition
{
    class BackgroundInput : InputBase, IRgbInput
    {
        public override bool Startup()
        {
            Name = "Background";

            return true;
        }

        public override bool IsUserInput { get { return false; } }

        public override void EnableAudio(bool isAudioEnabled)
        {
        }

        public event VideoFrameReceivedHandler VideoFrameAvailable;
    }
}
