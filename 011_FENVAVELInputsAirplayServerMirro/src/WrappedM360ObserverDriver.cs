/*
 * Forwards mirroring, audio and video events to a native observer by calling Module1 functions,
 * passing the stored _observer pointer first on every call. Byte payloads are turned into
 * unmanaged pointers by MakeData, passed along with their length, and released with
 * Module1.Deallocate once the native call returns. Volume, seek, rate and black-frame events pass
 * their values directly. Dispose follows the standard pattern and disposes the marshal context
 * only on the explicit path.
 */
using System;
using FENVAVEL.Inputs.Airplay;
using Kleinware.LikeType;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.API
{
	public partial class WrappedM360ObserverDriver : IDisposable
	{

		/// <summary>
		/// Native observer handed as the first argument to every Module1 event call in this class.
		/// </summary>
		private unsafe WrappedM360Observer * _observer;
		private readonly msclr.interop.marshal_context _converter;

		public unsafe void OnDevicePKGenerated(byte[] keyPair)
		{
			// Only the pointer is passed, with no length, unlike the other payload methods.
			var keyPairPointer = (byte *) MakeData(keyPair);
			Module1.onDevicePKGenerated(_observer, keyPairPointer);
			Module1.Deallocate(keyPairPointer);
		}

		public unsafe void OnMirrorRawCodec(int mirrorObject, byte[] bytes)
		{
			var bytesPointer = (sbyte *) MakeData(bytes);
			// Rotation is always reported as Portrait for codec data.
			Module1.onMirrorRawCodec(_observer, mirrorObject, bytesPointer, (uint) bytes.Length, MirrorRotateStatus.Portrait);
			Module1.Deallocate(bytesPointer);
		}

		public unsafe void OnMirrorRawData(int mirrorObject, RawMirrorData rawMirrorData)
		{
			var rawMirrorDataPointer = (sbyte *) MakeData(rawMirrorData.RawData);
			// The timestamp from the payload is passed through unchanged with the data pointer and
			// its byte count.
			Module1.onMirrorRawData(_observer, mirrorObject, rawMirrorDataPointer, (uint) rawMirrorData.RawData.Length, rawMirrorData.TimestampMs);
			Module1.Deallocate(rawMirrorDataPointer);
		}

		public unsafe void OnMirrorBlackFrame(int mirrorObject)
		{
			Module1.onMirrorBlackFrame(_observer, mirrorObject);
		}

		public unsafe void OnAudioData(int audioObject, AudioData audioData)
		{
			var audioDataPointer = (sbyte *) MakeData(audioData.Data);
			Module1.onAudioData(_observer, audioObject, audioDataPointer, (uint) audioData.Data.Length, audioData.TimestampMs);
			Module1.Deallocate(audioDataPointer);
		}

		public unsafe void OnAudioVolumeChanged(int audioObject, Volume volume)
		{
			Module1.onAudioVolumeChanged(_observer, audioObject, volume.Value);
		}

		public unsafe void OnVideoSeek(int videoObject, VideoSeekData videoSeekData)
		{
			Module1.onVideoSeek(_observer, videoObject, videoSeekData.SeekPositionInSeconds);
		}

		public unsafe void OnVideoSetRate(int videoObject, VideoRateData videoRateData)
		{
			Module1.onVideoSetRate(_observer, videoObject, videoRateData.PlaybackRate);
		}

        public void DoNothing() {
        }

        [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// disposing is true on the explicit Dispose path, and only then is the managed _converter
			// disposed.
			if (disposing)
			{
				try
				{
				}
				finally
				{
					_converter.Dispose();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// The managed resources are already released here, so the finalizer is suppressed.
			GC.SuppressFinalize(this);
		}
	}
}
