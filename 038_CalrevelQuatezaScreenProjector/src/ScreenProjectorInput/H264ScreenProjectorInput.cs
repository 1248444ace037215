/*
 * Wraps an H264 source and an optional MPEG-2 TS AAC depacketizer as one media input, turning
 * their frames into media events for the base class. Video frames arrive through the source's
 * FrameAvaliable event and mark the input connected while it is running. Audio frames arrive only
 * while the depacketizer's AudioFrameEvent is subscribed; StartAudio and StopAudio toggle that
 * subscription along with mute commands. Startup starts the video source, then creates the audio
 * depacketizer when audio is supported. The volume is kept in _volume and re-sent when audio is
 * enabled or the first audio frame arrives.
 */
using FENVAVEL.Logging;
using FENVAVEL.Inputs;
using System;
using System.Net;
using System.Net.Sockets;
using ValreTro.Net.Decode;

namespace Calrevel.Quateza.ScreenProjector.ScreenProjectorInput
{
	public class H264ScreenProjectorInput : H264InputBase, IScreenProjectorInput, IH264Input, IInput, ISupportForcedDisconnect
	{
		#region Static
		private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.ScreenProjector.H264ScreenProjectorInput");
		#endregion Static

		#region Data
		private int _statisticsPacketTotal = 0;
		private int _statisticsPacketDropped = 0;
		private const int KeepAliveSeconds = 5;
		private const int KeepAliveMaxRetries = 5;

		private readonly IPAddress _localAddress;
		private readonly int _localPortAudio;
		private readonly IH264Source _h264Source;

		private MP2TAACDepacketizer _aacDepacketizer;
		/// <summary>
		/// Cleared after the first frame is handled and never set back, so only the first frame in
		/// this object's life carries the settings flags.
		/// </summary>
		private bool _firstVideoFrame = true;
		private bool _firstAudioFrame = true;
		private int _keepAliveRetryCount;
		private ushort _volume;
		#endregion Data

		#region Constructor(s)
		/// <summary>
		/// The constructor only subscribes to the source's stop and frame events; Startup is what
		/// starts the source. CompositorID starts at -1.
		/// </summary>
		public H264ScreenProjectorInput( IH264Source h264Source, int localPort, int localPortAudio, string sourceId, string name, bool isAudioSupported, DateTime lastActivity )
		{
			Log.Trace( "Constructor called name:{0} isAudioSupported:{1}", name, isAudioSupported );

			_h264Source = h264Source;
			_localAddress = IPAddress.Any;
			this.LocalPort = localPort;
			_localPortAudio = localPortAudio;
			this.SourceId = sourceId;
			this.LastActivity = lastActivity;

			this.Name = name;
			this.CompositorID = -1;
			this.IsAudioSupported = isAudioSupported;

			_h264Source.Stopped += HandleH264SourceStopped;
			_h264Source.FrameAvaliable += HandleH264FrameAvailable;
		}
		#endregion Constructor(s)

		#region IScreenProjectorInput
		public string SourceId { get; private set; }
		public DateTime LastActivity { get; set; }
		public int LocalPort { get; set; }
		#endregion IScreenProjectorInput

		#region Overrides of InputBase
		/// <summary>
		/// When audio is not supported, the call is ignored and IsAudioEnabled keeps its value.
		/// Before Startup, enabling only sends unmute; Startup later attaches the audio frame
		/// handler because IsAudioEnabled is then true.
		/// </summary>
		public override void EnableAudio( bool isAudioEnabled )
		{
			if ( this.IsAudioSupported )
			{
				if ( isAudioEnabled )
				{
					StartAudio();
				}
				else
				{
					StopAudio();
				}
				this.IsAudioEnabled = isAudioEnabled;
				Log.Info( "Set IsAudioEnabled to " + this.IsAudioEnabled );
			}
		}

		/// <summary>
		/// Sets the volume on the Input.  Scale is 0-65535 for compatability with XP-based ScreenProjectorClients
		/// </summary>
		/// <param name="newVolume">ushort value 0 to 65535</param>
		public void SetVolume( ushort newVolume )
		{
			// The value is stored even while audio is disabled, so it can be applied once audio is
			// enabled or the first audio frame arrives.
			this._volume = newVolume;
			if ( this.IsAudioEnabled )
			{
				SetAudioVolume( this._volume );
			}
		}

		/// <summary>
		/// IsRunning depends only on the video source. An audio setup failure is logged and the
		/// input runs without audio, while a video start failure leads to Shutdown and a false
		/// return.
		/// </summary>
		public override bool Startup()
		{
			try
			{
				Log.Debug( "Starting H264 Depacketizer" );
				this._h264Source.Start( this._localAddress, this.LocalPort );
				IsRunning = true;
			}
			catch ( Exception e )
			{
				Log.Error( e, "Failed to create MP2TH264Depacktetizer" );
			}

			if ( this.IsAudioSupported )
			{
				try
				{
					Log.Debug( "Starting MP2TAACDepacketizer Depacketizer" );
					// The depacketizer listens on the audio port, which the provider sets to the
					// video port plus one.
					this._aacDepacketizer = new MP2TAACDepacketizer()
					{
						RestartOnKeepAliveExpiration = false,
						KeepAliveInterval = 28
					};
					this._aacDepacketizer.KeepAliveExpired += HandleAacDepacketizerOnKeepAliveExpired;
					this._aacDepacketizer.Startup( this._localAddress, this._localPortAudio );
					// Audio may have been enabled before the depacketizer existed, so StartAudio
					// runs here to attach the frame handler.
					if ( this.IsAudioEnabled )
					{
						StartAudio();
					}
				}
				catch ( Exception e )
				{
					Log.Error( e, "Failed to setup AAC Depacketizer" );
				}
			}

			if ( !IsRunning )
			{
				this.Shutdown();
			}

			return IsRunning;
		}

		/// <summary>
		/// Audio handlers are detached before the depacketizer is shut down, so no audio frame is
		/// forwarded during teardown. A failure while stopping either part is logged and does not
		/// stop the rest of the cleanup.
		/// </summary>
		public override void Shutdown()
		{
			IsRunning = false;
			IsInputConnected = false;
			StopAudio();

			try
			{
				this._h264Source.Stop();
			}
			catch ( Exception e )
			{
				Log.Warn( e, "Error stopping h264 source" );
			}

			if ( this._aacDepacketizer != null )
			{
				this._aacDepacketizer.KeepAliveExpired -= HandleAacDepacketizerOnKeepAliveExpired;
				this._aacDepacketizer.AudioFrameEvent -= HandleAacDepacketizerOnAudioFrameEvent;
				try
				{
					this._aacDepacketizer.Shutdown();
				}
				catch ( Exception e )
				{
					Log.Warn( "Error shutting down AAC Depacketizer.", e );
				}
				this._aacDepacketizer = null;
			}
		}

		/// <summary>
		/// Only marks the input disconnected and always reports success; the source and
		/// depacketizer keep running until Shutdown.
		/// </summary>
		public bool ForceDisconnect()
		{
			Log.Info( "{0} forced to disconnect.", this );
			this.IsInputConnected = false;
			return true;
		}

		public override string ToString()
		{
			// Placeholder {1} is ID and {2} is the audio port, so the text reads video port, audio
			// port, then ID.
			return string.Format( "ScreenProjectorInput local vport:{0} aport:{2} ID:{1}", LocalPort, ID, _localPortAudio );
		}

		#endregion Overrides of InputBase

		#region VideoPlayback

		private void HandleH264FrameAvailable( H264FrameEventArgs h264FrameEventArgs)
		{
			// A frame arriving after Shutdown has cleared IsRunning sets IsInputConnected to false
			// rather than true.
			this.IsInputConnected = this.IsRunning;
			this.PlayVideoFrame( h264FrameEventArgs.h264Frame );
		}

		private void PlayVideoFrame( H264Frame frame )
		{
			if ( frame == null )
			{
				return;
			}

			// The first frame is flagged as carrying new settings with valid timestamps, and when
			// audio is supported its timing is based on audio.
			if ( _firstVideoFrame )
			{
				frame.ContainsNewSettings = true;
				frame.TimestampsValid = true;
				frame.BaseTimingOnAudio = IsAudioSupported;
				_firstVideoFrame = false;
			}

			this.OnMediaEvent( frame );
		}

		private void HandleH264SourceStopped()
		{
			Log.Info( "Source stopped" );
			this.IsInputConnected = false;
		}

		#endregion VideoPlayback

		#region Audio playback
		private void HandleAacDepacketizerOnKeepAliveExpired( object sender, EventArgs eventArgs )
		{
			Log.Debug( "AACDepacketizer should never time out, but it did. Does ScreenProjectorClient support audio?" );
		}

		private void HandleAacDepacketizerOnAudioFrameEvent( object sender, MediaDataBaseEventArgs mediaDataBaseEventArgs )
		{
			try
			{
				var frame = mediaDataBaseEventArgs.mediaData;

				// Converts the 90 kHz transport-stream clock to microseconds. For example, a
				// timestamp of 180000 becomes 180000 * 1000000 / 90000 = 2000000.
				var wallclockTimestamp = frame.TimeStamp * 1000000 / 90000;

				// The audio parameters are fixed here rather than read from the frame.
				var aacPacket = new AudioPacket()
				{
					BitRate = 512 * 1000,
					SampleRate = 16000,
					BitsPerSample = 16,
					NumChannels = 2,
					Format = AudioPacket.AudioFormat.MP2H_AAC,
					TimeStamp = wallclockTimestamp,
					TimestampsValid = true,
					Media = frame.Media
				};
				
				this.PlayAudioFrame( aacPacket );
			}
			catch ( Exception e )
			{
				Log.Warn( e, "failed to queue audio frame." );
			}
		}

		private void PlayAudioFrame( AudioPacket audioPacket )
		{
			if ( audioPacket == null )
			{
				return;
			}

			if ( _firstAudioFrame )
			{
				audioPacket.ContainsNewSettings = true;
			}

			this.OnMediaEvent( audioPacket );

			// Volume and unmute are sent only after the first packet has been dispatched, using
			// the value stored by SetVolume; later packets skip this.
			if ( _firstAudioFrame )
			{
				if ( IsAudioEnabled )
				{
					SetAudioVolume( this._volume );
					UnmuteAudio();
				}
				_firstAudioFrame = false;
			}
		}

		/// <summary>
		/// Subscribing the frame handler is what lets audio reach OnMediaEvent. When the
		/// depacketizer does not exist yet, only the unmute command is sent.
		/// </summary>
		private void StartAudio()
		{
			if ( !IsAudioSupported )
			{
				return;
			}

			try
			{
				if ( this._aacDepacketizer != null )
				{
					this._aacDepacketizer.AudioFrameEvent += HandleAacDepacketizerOnAudioFrameEvent;
				}
				UnmuteAudio();
			}
			catch ( Exception e )
			{
				Log.Error( e, "Failed to start audio" );
			}
		}

		private void StopAudio()
		{
			if ( !IsAudioSupported )
			{
				return;
			}

			try
			{
				if ( this._aacDepacketizer != null )
				{
					this._aacDepacketizer.AudioFrameEvent -= HandleAacDepacketizerOnAudioFrameEvent;
				}
				MuteAudio();
			}
			catch ( Exception e )
			{
				Log.Error( e, "Failed to stop audio." );
			}
		}

		private void SetAudioVolume( ushort volume )
		{
			if ( this._aacDepacketizer == null )
			{
				return;
			}

			Log.Info( "Setting volume to {0}.", volume );
			// Maps 0..65535 to 0..1000. For example, 32768 / 65535 is about 0.50001, which becomes
			// 500 after the cast to long; 65535 gives 1000.
			var volumeNormalized = ( (double)volume ) / ushort.MaxValue;
			OnMediaEvent( new MediaEventArgs( this, VideoControlCommand.Volume, (long)( volumeNormalized * 1000 ) ) );
		}

		private void MuteAudio()
		{
			Log.Debug( "Muting audio" );
			// The Mute command takes 1 to mute and 0 to unmute, as UnmuteAudio below shows.
			OnMediaEvent( new MediaEventArgs( this, VideoControlCommand.Mute, 1) );
		}

		private void UnmuteAudio()
		{
			Log.Debug( "Unmuting audio" );
			OnMediaEvent( new MediaEventArgs( this, VideoControlCommand.Mute, 0 ) );
		}

		#endregion Audio playback
	}
}
