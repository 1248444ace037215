/*
 * Wraps a native demuxer object in a managed, disposable class. The constructor allocates 760
 * bytes from a native heap, initializes and constructs the object in place, and keeps the pointer.
 * Each public method forwards to that pointer: IntPtr arguments become byte pointers, int sizes
 * become ulong, and unsigned counts come back cast to int. Dispose closes the media, frees the
 * memory and clears the pointer.
 */
using System;

namespace ValreTro.Demuxing
{
	/// <summary>
	/// Callback signature taking a buffer index and an offset within that buffer.
	/// </summary>
	public delegate void RequestVideoBufferingCallback(uint bufferIndex, uint offset);

	public unsafe class VelroTraCLI : System.IDisposable
	{
		/// <summary>
		/// Status codes matching the int values returned by calls such as initDemuxing, seek and
		/// addDataToDemux.
		/// </summary>
		public static int DemuxStatus_Success = 0;
		public static int DemuxStatus_GeneralError =  -1;
		public static int DemuxStatus_Uninitialized =  -5;
		public static int DemuxStatus_EOF =  -10;
		public static int DemuxStatus_Unsupported =  -20;
		
		public VelroTraCLI()
		{
			// If allocation returns null, construction is skipped and demuxer stays null.
			VelroTra* allocated = (VelroTra*)NativeHeap.Allocate(760UL);
			bool constructed = false;
			VelroTra* created = null;
			try
			{
				if (allocated != null)
				{
					VelroTra.initializeStorage(allocated, 1u);
					created = VelroTra.construct(allocated);
				}
				// Set only after both native calls return, so the finally block can tell whether
				// one of them threw.
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					// Frees the block only when initializeStorage or construct threw; on success
					// the pointer is kept in demuxer.
					NativeHeap.Free(allocated);
				}
			}
			demuxer = created;
		}


		public void resetInputBuffers()
		{
			demuxer->resetInputOffsets();
		}

		public void resetInputBuffer(uint bufferIndex, uint startingOffset)
		{
			demuxer->resetInputOffset(bufferIndex, startingOffset);
		}
		public void resetInputBuffer(uint bufferIndex)
		{
			// Same as the two-argument overload with a starting offset of 0.
			demuxer->resetInputOffset(bufferIndex, 0u);
		}
		
		public int addDataToDemux(uint inputBufferIndex, IntPtr data, int dataSize)
		{
			
			return demuxer->addDataToDemux_External(inputBufferIndex, (byte*)data.ToPointer(), (ulong)dataSize);
		}
		public void setEndingDataBlock(IntPtr data, int dataSize, uint dataOffset)
		{
			demuxer->setEndingDataBlock((byte*)data.ToPointer(), (ulong)dataSize, dataOffset);
		}
		

		public int initDemuxing()
		{
			return demuxer->initDemuxing();
		}
		public void deinitDemuxing()
		{
			demuxer->deinitDemuxing();
		}

		public bool isInitialized()
		{
			return demuxer->isInitialized();
		}
		public void setTotalVideoSize(int size)
		{
			demuxer->setTotalVideoSizeExternal((ulong)size);
		}
		
		public int seek(double seekTime_seconds)
		{
			return demuxer->seek(seekTime_seconds);
		}


		//Returns duration in seconds.
		public double getDuration()
		{
			return demuxer->getDurationSeconds();
		}
		//Returns bitrate in bits / second
		public int getBitRate()
		{
			return demuxer->getBitRate();
		}
		//Returns framerate in frames / second
		public float getFrameRate()
		{
			return demuxer->getFrameRate();
		}

		public int getRotationAngle()
		{
			return demuxer->getRotationAngle();
		}
		

		public int getAmountOfBufferedDataAvailableToDemux(int bufferNum)
		{
			return ((int)demuxer->getAmountOfBufferedDataAvailableToDemux(bufferNum));
		}
		public int getAmountOfBufferedDataAvailableToDemux()
		{
			// The overloads without a buffer number read buffer 0.
			return ((int)demuxer->getAmountOfBufferedDataAvailableToDemux(0));
		}
		public int getTotalAmountOfDataLeftToDemux()
		{
			return ((int)demuxer->getTotalAmountOfDataLeftToDemux());
		}
		public int getAmountOfDataLeftToBuffer(int bufferNum)
		{
			return ((int)demuxer->getAmountOfDataLeftToBuffer(bufferNum));
		}
		public int getAmountOfDataLeftToBuffer()
		{
			return ((int)demuxer->getAmountOfDataLeftToBuffer(0));
		}
		public int getTotalVideoSize()
		{
			return ((int)demuxer->getTotalVideoSize());
		}

		public int getCurrentDecodingOffset(int bufferNum)
		{
			return demuxer->currentDecodingOffset_external(bufferNum);
		}

		public int getCurrentInputOffset(int bufferNum)
		{
			return demuxer->currentInputOffset_external(bufferNum);
		}

		

		public double getBufferingProgress()
		{
			return demuxer->getBufferingProgress();
		}
		public double getDemuxingProgress()
		{
			return demuxer->getDemuxingProgress();
		}
		public double getDemuxingProgressInSeconds()
		{
			return demuxer->getDemuxingProgressInSeconds();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Dispose(false) releases nothing.
			if (disposing)
			{
				releaseDemuxer();
			}
		}

		private void releaseDemuxer()
			{
			VelroTra* current = demuxer;
			if (current != null)
				{
				// closeMedia runs before the memory is freed, while the object is still valid.
				current->closeMedia();
				NativeHeap.Free(current);
				// Clearing the pointer makes a second Dispose skip the close and free.
				demuxer = null;
				}
			}

		private VelroTra* demuxer;
	}
}
