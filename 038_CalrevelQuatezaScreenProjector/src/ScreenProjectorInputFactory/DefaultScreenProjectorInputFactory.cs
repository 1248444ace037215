/*
 * Builds each screen projector input as an H264ScreenProjectorInput whose video source comes from
 * the injected source factory for the given media source. LastActivity is stamped with the current
 * time, so the provider's timeout counts from creation.
 */
using System;
using Calrevel.Quateza.ScreenProjector.Messaging;
using Calrevel.Quateza.ScreenProjector.ScreenProjectorInput;

namespace Calrevel.Quateza.ScreenProjector.ScreenProjectorInputFactory
{
	class DefaultScreenProjectorInputFactory : IScreenProjectorInputFactory
	{
		IH264SourceFactory _h264SourceFactory;
		public DefaultScreenProjectorInputFactory( IH264SourceFactory h264SourceFactory )
		{
			this._h264SourceFactory = h264SourceFactory;
		}

		public IScreenProjectorInput MakeScreenProjectorInput( MediaSource mediaSource, int localPort, int localPortAudio, string sourceId, string name, bool isAudioSupported)
		{
			return new H264ScreenProjectorInput( _h264SourceFactory.MakeSource(mediaSource), localPort, localPortAudio, sourceId, name, isAudioSupported, DateTime.Now );
		}
	}
}
