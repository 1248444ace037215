using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using FENVAVEL.Logging;
using ValreTro.Demuxing;

namespace FENVAVEL.Inputs.MediaFilePlayer
{
	/// <summary>
	/// Plays a pushed video: the file at the url is downloaded on a thread of its own and fed in
	/// blocks into the demuxer (032), which is initialised once it has enough of the file. When the
	/// demuxer starts, VideoStarted carries its rotation and duration. FileFinished is raised once
	/// the demuxer has used up the whole file, or when the download or the demuxer fails.
	/// PauseDemuxing holds the feeding until ResumeDemuxing. The demuxer keeps the samples it
	/// demuxes on its native side (its wrapper hands none out), so no frame or audio event is
	/// raised here.
	/// </summary>
	public class MediaFilePlayer : IMediaFilePlayer
	{
		private static readonly TraceQueue Log = new TraceQueue(typeof(MediaFilePlayer));

		/// <summary>
		/// Size of each block read from the download and handed to the demuxer.
		/// </summary>
		private const int BlockSize = 64 * 1024;
		private const uint InputBufferIndex = 0;

		public event Action<VideoData> VideoStarted = d => { };
		public event Action<H264Frame> VideoFrameAvaliable = f => { };
		public event Action<AudioPacket> AudioFrameAvaliable = p => { };
		public event Action FileFinished = () => { };

		private readonly object _demuxerLock = new object();
		private readonly ManualResetEvent _demuxingAllowed = new ManualResetEvent(true);
		private VelroTraCLI _demuxer;
		private WebRequest _request;
		private Thread _downloadThread;
		private volatile bool _stopRequested;

		public void Init()
		{
			_demuxer = new VelroTraCLI();
		}

		public void Deinit()
		{
			Stop();
			lock (_demuxerLock)
			{
				_demuxer.Dispose();
				_demuxer = null;
			}
		}

		public void Play(string url, double startPosition)
		{
			Stop();
			_stopRequested = false;
			WebRequest request;
			try
			{
				request = WebRequest.Create(url);
			}
			catch (Exception e) when (e is UriFormatException || e is NotSupportedException)
			{
				Log.Error(e, "Cannot play '{0}'", url);
				FileFinished();
				return;
			}
			_request = request;
			_downloadThread = new Thread(() => Download(request, startPosition))
			{
				IsBackground = true,
				Name = "MediaFilePlayer download"
			};
			_downloadThread.Start();
		}

		public void Seek(double position)
		{
			lock (_demuxerLock)
			{
				int status = _demuxer.seek(position);
				if (status != VelroTraCLI.DemuxStatus_Success)
				{
					Log.Warn("Seek to {0}s failed with status {1}", position, status);
				}
			}
		}

		/// <summary>
		/// Ends the download and empties the demuxer, so the next Play starts from a clean state.
		/// </summary>
		public void Stop()
		{
			_stopRequested = true;
			_demuxingAllowed.Set();
			if (_downloadThread != null)
			{
				_request.Abort();
				_downloadThread.Join();
				_downloadThread = null;
			}

			lock (_demuxerLock)
			{
				if (_demuxer.isInitialized())
				{
					_demuxer.deinitDemuxing();
				}
				_demuxer.resetInputBuffers();
			}
		}

		public void PauseDemuxing()
		{
			_demuxingAllowed.Reset();
		}

		public void ResumeDemuxing()
		{
			_demuxingAllowed.Set();
		}

		private void Download(WebRequest request, double startPosition)
		{
			try
			{
				using (WebResponse response = request.GetResponse())
				using (Stream stream = response.GetResponseStream())
				{
					if (response.ContentLength > 0)
					{
						lock (_demuxerLock)
						{
							_demuxer.setTotalVideoSize((int)response.ContentLength);
						}
					}

					var block = new byte[BlockSize];
					int read;
					bool demuxing = true;
					while (demuxing && !_stopRequested && (read = stream.Read(block, 0, block.Length)) > 0)
					{
						_demuxingAllowed.WaitOne();
						demuxing = !_stopRequested && Demux(block, read, startPosition);
					}

					// The demuxer plays out what it holds before the file counts as finished.
					while (demuxing && !_stopRequested && DataLeftToDemux() > 0)
					{
						Thread.Sleep(100);
					}
				}
			}
			catch (Exception e) when (e is WebException || e is IOException)
			{
				Log.Error(e, "Could not download '{0}'", request.RequestUri);
			}

			if (!_stopRequested)
			{
				FileFinished();
			}
		}

		private int DataLeftToDemux()
		{
			lock (_demuxerLock)
			{
				return _demuxer.getTotalAmountOfDataLeftToDemux();
			}
		}

		/// <summary>
		/// Hands one block to the demuxer and initialises demuxing once it can; false when the
		/// demuxer refuses the data or the format.
		/// </summary>
		private bool Demux(byte[] block, int count, double startPosition)
		{
			lock (_demuxerLock)
			{
				GCHandle pinned = GCHandle.Alloc(block, GCHandleType.Pinned);
				int status;
				try
				{
					status = _demuxer.addDataToDemux(InputBufferIndex, pinned.AddrOfPinnedObject(), count);
				}
				finally
				{
					pinned.Free();
				}

				if (status == VelroTraCLI.DemuxStatus_Success && !_demuxer.isInitialized())
				{
					status = _demuxer.initDemuxing();
					if (status == VelroTraCLI.DemuxStatus_Success)
					{
						if (startPosition > 0)
						{
							_demuxer.seek(startPosition);
						}
						VideoStarted(new VideoData(_demuxer.getRotationAngle(), _demuxer.getDuration()));
					}
					else if (status == VelroTraCLI.DemuxStatus_Uninitialized)
					{
						// Not enough of the file yet to read its header.
						return true;
					}
				}

				if (status != VelroTraCLI.DemuxStatus_Success)
				{
					Log.Error("Demuxer refused the file with status {0}", status);
					return false;
				}
				return true;
			}
		}
	}
}
