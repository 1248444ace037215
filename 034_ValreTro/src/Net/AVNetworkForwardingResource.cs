/*
 * Relays RTP and RTCP packets from an RTSP input to multicast and unicast receivers without
 * re-encoding them. Startup first tears down any earlier state. It then builds one
 * RTSPNetworkSource and one AVStreamer per track, starts the streamers, then the sources, and
 * wires each source's receive events to its streamer's send calls. Playback starts destinations
 * before sources. Shutdown releases the streamers first, then unhooks and stops the sources. The
 * encoding, SDP and input members return fixed values or do nothing.
 */
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using System;

using System.Net;
using System.Net.Sockets;

using Calrevel.IO.PCIe;
using ValreTro.CppDiagnostics.LanviRia;
using ValreTro.Common;
using ValreTro.Encode;
using ValreTro.Net.Rtcp;
using ValreTro.Net.Rtp;
using ValreTro.Net.Sdp;
using ValreTro.Net.Rtsp;
using ValreTro.Roles.Encoder;
using ValreTro.Roles.Encoder.EventArguments;
using ValreTro.Roles.Encoder.Sources;
using ValreTro.SystemCore;
using FENVAVEL.Inputs.NetworkProjector.Ixrinix;
using TraceQueue = FENVAVEL.Logging.TraceQueue;

namespace ValreTro.Net {
	public class AVNetworkForwardingResource : IAVResource {
		#region Private Member Variables
		/// <summary>
		/// Set from the input source's ID by SetAVResource and reset to -1 by Shutdown, so -1 means
		/// no resource is held.
		/// </summary>
		private int ID = -1;

		/// <summary>
		/// Assigned only by SetAVResource and not cleared by Shutdown, so after a shutdown the
		/// multicast endpoint getters still report the last settings; before the first successful
		/// Create they throw NullReferenceException.
		/// </summary>
		private RtpEncodingSettings rtpEncodingSettings;

		private ValreTro.CppDiagnostics.LanviRia.TraceQueue traceQueueCpp;

		/// <summary>
		/// Null until Create succeeds and nulled again by Shutdown; the transport and SPS/PPS
		/// getters dereference it without a check.
		/// </summary>
		private INetworkSource videoNetworkSource;

		private INetworkSource audioNetworkSource;

		/// <summary>
		/// Built from the video multicast endpoint in the settings; the RTP/RTCP event handlers
		/// send through it.
		/// </summary>
		private AVStreamer avVideoStreamer;

		private AVStreamer avAudioStreamer;

		private System.Diagnostics.PerformanceCounter encodingPerformanceCounter;

		/// <summary>
		/// Raised through OnEncodeOperationStatus; in this class that happens only when Startup
		/// fails.
		/// </summary>
		public event EncodeOperationStatusEventHandler EncodeOperationStatusEvent;
		#endregion

		#region Public Properties
		/// <summary>
		/// Both sizes are always 0 because this resource never receives decoded frames.
		/// </summary>
		public int HActive { get { return 0; } }
		public int VActive { get { return 0; } }

		public bool SendAudioData { get; set; }
		public bool SendVideoData { get; set; }

		private bool overrideDefaultEncodeBitRate = false;
		public bool OverrideDefaultEncodeBitRate { get { return this.overrideDefaultEncodeBitRate; } }

		private int encodeBitRateKbs = 0;
		public int EncodeBitRateKbs{get { return this.encodeBitRateKbs; }}

		/// <summary>
		/// Read straight from the current sources, so these throw NullReferenceException before
		/// Startup or after Shutdown.
		/// </summary>
		public TransportProtocol VideoTransportProtocol { get { return this.videoNetworkSource.TransportProtocol; } }
		public TransportProtocol AudioTransportProtocol { get { return this.audioNetworkSource.TransportProtocol; } }

		public SetupTransport VideoSetupTransportProtocol { get { return this.videoNetworkSource.SetupTransport; } }
		public SetupTransport AudioSetupTransportProtocol { get { return this.audioNetworkSource.SetupTransport; } }

		/// <summary>
		/// VideoSpsPps is a string 
		/// </summary>
		public string VideoSpsPps {
			// Passes through whatever the RTSP source reports; nothing is computed here.
			get { return this.videoNetworkSource.SourceVideoSpsPps; }
		}

		public string AudioSdp {
			get {
				// Both SDP strings are always empty; audio stream details are exposed through
				// AudioMediaDescription instead.
				return string.Empty;
			}
		}

		public string VideoSdp {
			get {
				return string.Empty;
			}
		}

		/// <summary>
		/// AudioMediaDescription is Read only property.  AudioMediaDescription is a object representation of AudioSdp string.
		/// </summary>
		public ValreTro.Net.Sdp.MediaDescription AudioMediaDescription {
			get {
				// Comes from the audio source, so it fails the same way as the transport getters
				// when no source exists.
				return this.audioNetworkSource.SourceMediaDescription;
			}
		}

		public IPAddress VideoMulticastEndPointAddress {
			get { return this.rtpEncodingSettings.VideoMulticastEndPoint.Address; }
		}
		public int VideoMulticastEndPointPort {
			get { return this.rtpEncodingSettings.VideoMulticastEndPoint.Port; }
		}

		public IPAddress AudioMulticastEndPointAddress {
			get { return this.rtpEncodingSettings.AudioMulticastEndPoint.Address; }
		}
		public int AudioMulticastEndPointPort {
			get { return this.rtpEncodingSettings.AudioMulticastEndPoint.Port; }
		}

		/// <summary>
		/// PerfCounter is a Read-Only property
		/// </summary>
		public System.Diagnostics.PerformanceCounter PerfCounter {
			get { return this.encodingPerformanceCounter; }
		}
		#endregion

		#region public IAVResource functions
		/// <summary>
		/// Always returns false: packets are forwarded as received, so there are no raw frames to
		/// encode.
		/// </summary>
		public bool EncodeFrame(UbiPixelFormat pixelFormat, int HActive, int VActive, int numImageBytes, DMAMemory uncompressedImageData, int uncompressedImageDataStartOffset) {
			return false;
		}

		/// <summary>
		/// Nothing is stored until both sources exist; only then does SetAVResource commit sources,
		/// streamers and settings together, so a failure leaves the fields as Shutdown left them.
		/// </summary>
		private bool Create(BeginTranscodeOperationEventArgs e, ValreTro.CppDiagnostics.LanviRia.TraceQueue traceQueueCpp, System.Diagnostics.PerformanceCounter encodingPerformanceCounter) {
			if(e == null) {
				TraceQueue.TraceOld(null, TracingLevel.NormalDebugWarnings, "e cannot be null");
				return false;
			}

			//=== Create Sources --------------------------------------------
			INetworkSource newVideoNetworkSource = this.CreateSource(e, TrackType.Video);
			// CreateSource returns null only when the input is not an RtspStreamSource, so in
			// practice this video check is the one that rejects such input.
			if(newVideoNetworkSource == null) {
				TraceQueue.TraceOld(null, TracingLevel.NormalDebugWarnings, "Unable to create new video source using {0}", e);
				return false;
			}

			INetworkSource newAudioNetworkSource = this.CreateSource(e, TrackType.Audio);
			if(newAudioNetworkSource == null) {
				TraceQueue.TraceOld(null, TracingLevel.NormalDebugWarnings, "Unable to create new audio source using {0}", e);
				return false;
			}

			//=== Create AVStreamers ---------------------------------------------
			AVStreamer newAvVideoStreamer = CreateAVStreamer(e.Settings.VideoMulticastEndPoint);
			AVStreamer newAvAudioStreamer = CreateAVStreamer(e.Settings.AudioMulticastEndPoint);			

			SetAVResource(e.InputSource.ID, e.Settings, newVideoNetworkSource, newAudioNetworkSource, newAvVideoStreamer, newAvAudioStreamer, encodingPerformanceCounter);

			return true;
		}
		/// <summary>
		/// Both tracks open the same RTSP endpoint, file name and credentials; only trackType tells
		/// the two sources apart.
		/// </summary>
		private INetworkSource CreateSource(BeginTranscodeOperationEventArgs e, TrackType trackType) {			
			RtspStreamSource rtspStreamSource = e.InputSource as RtspStreamSource;
			if (rtspStreamSource == null) {
				return null;
			} else {
				return new RTSPNetworkSource(new IPEndPoint(rtspStreamSource.Address, rtspStreamSource.Port), rtspStreamSource.VideoFileName, rtspStreamSource.UserName, rtspStreamSource.Password, trackType);
			}
		}

		private AVStreamer CreateAVStreamer(IPEndPoint ipEndPoint) {
			return new AVStreamer(ipEndPoint);
		}

		private void SetAVResource(int ID, RtpEncodingSettings rtpEncodingSettings, INetworkSource videoNetworkSource, INetworkSource audioNetworkSource, AVStreamer avVideoStreamer, AVStreamer avAudioStreamer, System.Diagnostics.PerformanceCounter encodingPerformanceCounter) {
			this.ID = ID;

			this.rtpEncodingSettings = rtpEncodingSettings;
			this.videoNetworkSource = videoNetworkSource;
			this.audioNetworkSource = audioNetworkSource;
			this.avVideoStreamer = avVideoStreamer;
			this.avAudioStreamer = avAudioStreamer;

			this.encodingPerformanceCounter = encodingPerformanceCounter;
		}

		public bool Startup(BeginTranscodeOperationEventArgs args,
												UbiPCIInterface ubiPCIInterface,
												EncoderFPSManager encoderFPSManager,
												UbiCppTimerNET reachback33msTimer,
												RGBXToNV12ConverterPool rgbxToNV12ConverterPool,
												IntPtr compositorPointer,
												string webApplicationCommand,
												ValreTro.CppDiagnostics.LanviRia.TraceQueue traceQueueCpp,
												System.Diagnostics.PerformanceCounter encodingPerformanceCounter) {

			// Releases any streamers and sources from an earlier call and unhooks their handlers
			// before new ones are assigned. Because this also resets ID, the trace on the next
			// line always shows -1.
			Shutdown();
			TraceQueue.TraceOld(this, TracingLevel.Flow, "AVResource (forwarding) starting for ID {0}...", this.ID);

			// On false the fields stay null after the Shutdown above, so every startup block below
			// is skipped and the failure branch runs.
			bool is_ok = Create(args, traceQueueCpp, encodingPerformanceCounter);

			//=== Startup AVStreamer ---------------------------------------
			//Start the Audio streamer
			if (is_ok && this.avAudioStreamer != null) {
				try {
					is_ok = this.avAudioStreamer.Startup();
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging, null);
					is_ok = false;
				}
			}

			//Start the video streamer
			if (is_ok && this.avVideoStreamer != null) {
				try {
					is_ok = this.avVideoStreamer.Startup();
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging, null);
					is_ok = false;
				}
			}

			//=== Startup INetworkSource	--------------------
			bool isVideoInputSourceStarted = true;//Default to true, in the case that we have no video source.
			if (this.videoNetworkSource != null) {
				//Register our response to the Sources DataReadyEvent
				this.videoNetworkSource.RtpDataReceivedEvent			+= VideoRtpDataReceivedEventHandler;
				this.videoNetworkSource.RtcpDataReceivedEvent			+= VideoRtcpDataReceivedEventHandler;
				//Startup the source.
				try {
					this.videoNetworkSource.Startup();
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging, null);
					isVideoInputSourceStarted = false;
				}
			}

			//=== AUDIO ---------------------------------------------
			bool isAudioInputSourceStarted = false;
			if (this.audioNetworkSource != null) {
				//Register our response to the Sources DataReadyEvent
				this.audioNetworkSource.RtpDataReceivedEvent			+= AudioRtpDataReceivedEventHandler;
				this.audioNetworkSource.RtcpDataReceivedEvent			+= AudioRtcpDataReceivedEventHandler;
				//Startup the source.
				try {
					this.audioNetworkSource.Startup();
					isAudioInputSourceStarted = true;
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging, null);
					isAudioInputSourceStarted = false;
				}
			}
			
			// Success needs both streamers up and at least one source running. For example, if
			// video Startup throws but audio starts, is_ok stays true and the call succeeds with
			// audio only.
			if (is_ok && (isVideoInputSourceStarted || isAudioInputSourceStarted)) {
				TraceQueue.TraceOld(this, TracingLevel.Flow, "AVResource startup complete for ID {0}", this.ID);
			} else {
				TraceQueue.TraceOld(this, TracingLevel.Flow, "AVResource startup failed for ID {0}, shutting down", this.ID);
				// On failure everything created so far is torn down, then subscribers get
				// NOT_RUNNING with zero detected size. The call then returns false.
				is_ok = false;
				this.Shutdown();
				this.OnEncodeOperationStatus(this, new EncodeOperationStatusEventArgs() { SourceID = this.ID, OperationStatus = UbiEncodeOperationStatus.NOT_RUNNING, DetectedHActive = 0, DetectedVActive = 0 });
			}

			return is_ok;
		}

		/// <summary>
		/// Each stop call has its own catch, so one failing component does not prevent teardown of
		/// the rest. Every reference is nulled afterwards, so a repeated call skips all four blocks
		/// and only logs.
		/// </summary>
		public void Shutdown() {
			//Shutdown the audio streamer			
			if (this.avAudioStreamer != null) {
				try {
					this.avAudioStreamer.Shutdown();
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging);
				}
				this.avAudioStreamer = null;
			}

			//Shutdown the video streamer
			if (this.avVideoStreamer != null) {
				try {
					this.avVideoStreamer.Shutdown();
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging);
				}
				this.avVideoStreamer = null;
			}

			//Shutdown the Video Source
			if (this.videoNetworkSource != null) {
				//Remove our handler to the Networksources DataReceivedPayload Event
				this.videoNetworkSource.RtpDataReceivedEvent			-= VideoRtpDataReceivedEventHandler;
				// The handlers are removed before the source is shut down, and both come before
				// the reference is dropped.
				this.videoNetworkSource.RtcpDataReceivedEvent			-= VideoRtcpDataReceivedEventHandler;
				//Shutdown the source
				try {
					this.videoNetworkSource.Shutdown();
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging);
				}
				this.videoNetworkSource = null;
			}

			//Shutdown the Audio Source
			if (this.audioNetworkSource != null) {
				//Remove our handler to the Networksources DataReceivedPayload Event
				this.audioNetworkSource.RtpDataReceivedEvent			-= AudioRtpDataReceivedEventHandler;
				this.audioNetworkSource.RtcpDataReceivedEvent			-= AudioRtcpDataReceivedEventHandler;
				//Shutdown the source
				try {
					this.audioNetworkSource.Shutdown();
				} catch (Exception e) {
					TraceQueue.TraceOld(e, TracingLevel.Debugging);
				}
				this.audioNetworkSource = null;
			}

			TraceQueue.TraceOld(this, TracingLevel.Flow, "AVResource shutdown complete for ID {0}", this.ID);
			// Reset after the trace so the log line still carries the ID being shut down.
			this.ID = -1;
		}


		/// <summary>
		/// No application runs for a forwarded stream.
		/// </summary>
		public void StartApplication(string app) {
			//Do Nothing for NetworkForwarding
		}
		#endregion

		public bool StartPlaybackForSession(string session, bool video, bool audio) {
			// Destinations start first so the senders exist before data flows.
			// StartDestinationPlayback always returns true, so the && never skips source playback.
			return StartDestinationPlayback(session, video, audio) && StartSourcePlayback(video, audio);
		}

		/// <summary>
		/// Each enabled track gets both a multicast and a unicast sender keyed by the session; a
		/// track without a streamer is skipped silently.
		/// </summary>
		private bool StartDestinationPlayback(string session, bool video, bool audio) {
			//Start our Rtp senders for multicast and unicast so that PTS / DTS values are computed when the first frame arrives at the encoder.
			if (video && this.avVideoStreamer != null) {
				this.avVideoStreamer.StartMulticastSender(session);
				this.avVideoStreamer.StartUnicastSender(session);
			}

			if (audio && this.avAudioStreamer != null) {
				this.avAudioStreamer.StartMulticastSender(session);
				this.avAudioStreamer.StartUnicastSender(session);
			}
			return true;
		}

		/// <summary>
		/// Starts the flow of packets from the RTSP sources, and with it the calls to the event
		/// handlers below.
		/// </summary>
		private bool StartSourcePlayback(bool video, bool audio) {
			//Start the operationn of our NetworkSource objects, will cause data to become available for viewers.
			if (video && this.videoNetworkSource != null) {
				this.videoNetworkSource.StartPlayback();
			}
			if (audio && this.audioNetworkSource != null) {
				this.audioNetworkSource.StartPlayback();
			}
			return true;
		}

		/// <summary>
		/// Clears every unicast sender and stops multicast on both tracks, but leaves the sources
		/// and streamers alive.
		/// </summary>
		public void StopPlaybackForAllSessions() {
			if (this.avVideoStreamer != null) {
				this.avVideoStreamer.RemoveAllUnicastSenders();
				this.avVideoStreamer.StopMulticastSender();
			}

			if (this.avAudioStreamer != null) {
				this.avAudioStreamer.RemoveAllUnicastSenders();
				this.avAudioStreamer.StopMulticastSender();
			}
		}

		/// <summary>
		/// The RTP and RTCP senders are registered under the same session key, so
		/// RemoveVideoUnicastReceiverForSession removes both. The call is ignored when no streamer
		/// exists.
		/// </summary>
		public void AddVideoUnicastReceiverForSession(string session, IPEndPoint ipRtpEndPoint, IPEndPoint ipRtcpEndPoint, LowerTransport lowerTransport) {
			//=== Destination ---------------------------- Add
			if (this.avVideoStreamer == null) return;

			this.avVideoStreamer.AddRtpUnicastSender(session, ipRtpEndPoint, lowerTransport);
			this.avVideoStreamer.AddRtcpUnicastSender(session, ipRtcpEndPoint, lowerTransport);
		}

		/// <summary>
		/// Each track method checks for a null streamer itself, so this is safe to call when only
		/// one track, or none, is present.
		/// </summary>
		public void RemoveUnicastReceiverForSession(string session) {
			this.RemoveVideoUnicastReceiverForSession(session);
			this.RemoveAudioUnicastReceiverForSession(session);
		}

		public void RemoveVideoUnicastReceiverForSession(string session) {
			if (this.avVideoStreamer == null) return;
			//=== Destination ---------------------------- Remove
			this.avVideoStreamer.RemoveRtpUnicastSender(session);
			this.avVideoStreamer.RemoveRtcpUnicastSender(session);
		}


		/// <summary>
		/// Mirrors the video version for the audio streamer.
		/// </summary>
		public void AddAudioUnicastReceiverForSession(string session, IPEndPoint ipRtpEndPoint, IPEndPoint ipRtcpEndPoint, LowerTransport lowerTransport) {
			if (this.avAudioStreamer == null) return;

			this.avAudioStreamer.AddRtpUnicastSender(session, ipRtpEndPoint, lowerTransport);
			this.avAudioStreamer.AddRtcpUnicastSender(session, ipRtcpEndPoint, lowerTransport);
		}

		public void RemoveAudioUnicastReceiverForSession(string session) {
			if (this.avAudioStreamer == null) return;
			//=== Destination ---------------------------- Remove
			this.avAudioStreamer.RemoveRtpUnicastSender(session);
			this.avAudioStreamer.RemoveRtcpUnicastSender(session);
		}

		/// <summary>
		/// Input events have no target for a forwarded stream.
		/// </summary>
		public void SendKey(KeyboardAction action) {
			//Do Nothing for NetworkForwarding
		}


		/// <summary>
		/// Same as SendKey: nothing is done.
		/// </summary>
		public void SendMouse(CursorAction action) {
			//Do Nothing for NetworkForwarding
		}

		private void OnEncodeOperationStatus(object sender, EncodeOperationStatusEventArgs operationArgs) {
			// Does nothing when nobody has subscribed or when the arguments are null.
			if (this.EncodeOperationStatusEvent == null || operationArgs == null) return;

			this.EncodeOperationStatusEvent(sender, operationArgs);
		}

		#region INetworkSource event handlers

		//=== VIDEO ---------------------------------------------
		private void VideoRtpDataReceivedEventHandler(object sender, DataReceivedEventArgs e) {
			// Hands the received buffer and its length straight to the video streamer, with no
			// parsing or copying here. It assumes the streamer is still set.
			this.avVideoStreamer.SendRtp(e.Data, e.Length, 0);
		}
		private void VideoRtcpDataReceivedEventHandler(object sender, DataReceivedEventArgs e) {
			// RTCP packets are forwarded the same way as RTP, on the same track's streamer.
			this.avVideoStreamer.SendRtcp(e.Data, e.Length);
		}

		//=== AUDIO ---------------------------------------------
		private void AudioRtpDataReceivedEventHandler(object sender, DataReceivedEventArgs e) {
			// Same forwarding as video, using the audio streamer.
			this.avAudioStreamer.SendRtp(e.Data, e.Length, 0);
		}
		private void AudioRtcpDataReceivedEventHandler(object sender, DataReceivedEventArgs e) {
			// Audio RTCP is passed through unchanged to the audio streamer.
			this.avAudioStreamer.SendRtcp(e.Data, e.Length);
		}
		#endregion INetworkSource Event handlers
	}
}
