/*
 * Picks an H.264 source by media source kind. MPEG-2 TS gets a new depacketizing source. H.264
 * over TCP gets an acceptor-based source built on the shared injected acceptor.
 */
namespace Calrevel.Quateza.ScreenProjector.ScreenProjectorInput.H264SourceFactory
{
    using FENVAVEL.Logging;

    using Messaging;

    using Calrevel.Net;

    using H264Source;

    public class SwitchH264SourceFactory : IH264SourceFactory
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(SwitchH264SourceFactory));

        private readonly IAcceptor _acceptor;

        public SwitchH264SourceFactory(IAcceptor acceptor)
        {
            _acceptor = acceptor;
        }

        public IH264Source MakeSource(MediaSource source)
        {
            switch (source)
            {
                case MediaSource.Mpeg2Ts:
                    return new Mpeg2TsH264Source();
                case MediaSource.H264Tcp:
                    return new AcceptorH264Source(_acceptor);
                // Any other kind is logged and returns null, so callers must check the result.
                default:
                    Log.Error("Source not configured");
                    return null;
            }
        }
    }
}
