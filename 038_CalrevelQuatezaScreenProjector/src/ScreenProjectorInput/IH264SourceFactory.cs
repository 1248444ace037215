/*
 * Creates an H.264 source for a given media source kind.
 */
namespace Calrevel.Quateza.ScreenProjector.ScreenProjectorInput
{
    using Calrevel.Quateza.ScreenProjector.Messaging;

    public interface IH264SourceFactory
    {
        IH264Source MakeSource(MediaSource source);
    }
}
