using System;
using System.Drawing;

namespace FENVAVEL.Inputs
{
	public enum DecoderSourceType
	{
		/*
		 * The following source types support only one way of operating:
		 *	CompressedVideo - Codec
		 *	UncompressedFrames - CompositorVideoInput
		 */
		CompressedVideo,
		UncompressedFrames,

		Uninitialized
	}

	/// <summary>
	/// The generic definition of any video input
	/// </summary>
	public interface IInput
	{
		/// <summary>
		/// Called when the input, any of its communication streams, or configuration settings change.
		/// </summary>
		event Action<IInput> NameChanged;

		/// <summary>
		/// Called when the input's resolution changes
		/// </summary>
		event Action<IInput, Size> InputResolutionChanged;

		/// <summary>
		/// Called when the input's status changes
		/// </summary>
		event Action<IInput, InputStatus> InputStatusChanged;

		/// <summary>
		/// Returns true if the Input thread is running
		/// </summary>
		bool IsRunning { get; }

		/// <summary>
		/// Returns true if this input is user initiated (capture input)
		/// </summary>
		bool IsUserInput { get; }

		/// <summary>
		/// Starts the Input
		/// </summary>
		bool Startup();

		/// <summary>
		/// Properly shuts down the Input and performs any necessary cleanup
		/// </summary>
		void Shutdown();


		/// <summary>
		/// The friendly name of the Input
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Returns the current status of the input
		/// </summary>
		InputStatus CurrentStatus { get; }


		/// <summary>
		/// Returns true if this Input supports Audio output
		/// </summary>
		bool IsAudioSupported { get; }

		/// <summary>
		/// Returns true if the Input's audio output is enabled
		/// </summary>
		bool IsAudioEnabled { get; }

		/// <summary>
		/// Enables the Input's audio output
		/// </summary>
		/// <param name="isAudioEnabled">The state in which to set audio output</param>
		void EnableAudio(bool isAudioEnabled);


		/// <summary>
		/// The clockwise rotation of the input image in degrees
		/// </summary>
		int Rotation { get; set; }

		/// <summary>
		/// True if the stream has experienced a disconnect and true if some kind of handshake has occurred between the remote and local systems such that a reconnection attempt would be worthwhile. 
		/// Even if an Input has experienced a disconnect, its internal thread cannot be shut down until the Shutdown command is issued.
		/// </summary>
		bool IsInputConnected { get; }

		/// <summary>
		/// Whether to raise the NameChanged event when only the Input's status changes (does not raise 'Name' changed event)
		/// </summary>
		bool RaiseInputStatusChangedWhenOnlyNumbersChanged { get; set; }

		/// <summary>
		/// The unique identifier of the Input
		/// </summary>
		Guid ID { get; }

		/// <summary>
		/// The full resolution of the input
		/// </summary>
		Size InputResolution { get; set; }

		/// <summary>
		/// Lock object for the compositor-related members below.
		/// </summary>
		object CompositorUpdateLock { get; }
		int CompositorID { get; set; }		// Compositor ID can be a general way to cast an IInput into something specific (like VideoSource for example)
		DecoderSourceType CompositorSourceType { get; set; }
		UbiPixelFormat CompositorImageFormat { get; set; }
		Size CompositedResolution { get; set; }

		DateTime LastThumbnailUpdate { get; set; }

		/// <summary>
		/// When this is false, the InputStatus playing flag is not meaningful, because it applies
		/// only when timestamps are used.
		/// </summary>
		bool IsUsingTimestamps { get; set; }

		bool IsUsingAdvanceBuffering { get; set; }

		/// <summary>
		/// Receives the frame timestamp in microseconds and a packet loss fraction from 0 to 1.
		/// InputStatus reports loss as a percentage from 0 to 100, so the value is scaled between
		/// the two.
		/// </summary>
		void TrackNetworkMetrics(Int64 newFrameTimestamp_us, double currentAvgPacketLossFraction);
		void ResetNetworkMetricTracking();
		void CheckAndReportIfStale();
	}
}
