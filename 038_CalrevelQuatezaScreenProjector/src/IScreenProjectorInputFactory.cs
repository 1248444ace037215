/*
 * Builds a screen projector input from a media source kind, video and audio ports, source id, name
 * and audio support flag.
 */
namespace Calrevel.Quateza.ScreenProjector
{
    using Calrevel.Quateza.ScreenProjector.Messaging;

    public interface IScreenProjectorInputFactory
    {
        IScreenProjectorInput MakeScreenProjectorInput(MediaSource mediaSource, int localPort, int localPortAudio, string sourceId, string name, bool isAudioSupported);
    }
}
