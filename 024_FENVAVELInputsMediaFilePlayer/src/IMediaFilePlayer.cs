/*
 * Contract for a media file player: calls to play, seek, stop and pause or resume demuxing, and
 * events carrying video data, H.264 frames, audio packets and end of file.
 */
using System;

namespace FENVAVEL.Inputs.MediaFilePlayer
{
	public interface IMediaFilePlayer
	{
		event Action<VideoData> VideoStarted;
		event Action<H264Frame> VideoFrameAvaliable;
		event Action<AudioPacket> AudioFrameAvaliable;
		event Action FileFinished;

		void Init();
		void Deinit();
		void Play(string url, double startPosition);
		void Seek(double position);
		void Stop();
		void PauseDemuxing();
		void ResumeDemuxing();
	}
}
