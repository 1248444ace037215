/*
 * Converts a desktop frame held in RGBA or RGB form into NV12 through the PCI interface's
 * converter at a given index, using one DMA input buffer and one DMA output buffer sized for
 * 1920x1080. Startup must succeed before any conversion, because both conversion methods read
 * entry 0 of the buffer arrays directly. The raw-pointer conversion copies the frame into the
 * input buffer and passes it to the DMAMemory overload. That overload runs the hardware call,
 * times it and returns a pointer into the output buffer. A use count orders converters in a pool
 * so that the least-used one sorts first.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Calrevel.IO.PCIe;
using ValreTro.Pooling;
using static ValreTro.Threading.ActiveObject;

using FENVAVEL.Inputs;
using FENVAVEL.Logging;

namespace ValreTro.Roles.Encoder
{
    public class RGBXToNV12Converter : IPoolable, IComparable<RGBXToNV12Converter>, IComparable
    {
        /// <summary>
        /// Input frame buffers, filled through the out parameter of the allocating overload.
        /// Entries allocated before a failure are therefore already stored here, and Shutdown
        /// releases them.
        /// </summary>
        DMAMemory[] reachbackFrameRGBX;
        /// <summary>
        /// Output buffer that every successful conversion writes into. The pointer returned in the
        /// result refers to entry 0, so the next conversion replaces its contents.
        /// </summary>
        DMAMemory[] reachbackFrameNV12;
        int converterIndex;
        UbiPCIInterface pciInterface;
        /// <summary>
        /// Length of each buffer array; conversions only ever use entry 0.
        /// </summary>
        const int maxBuffers = 1;
        Stopwatch conversionStopWatch;
        /// <summary>
        /// Sum of elapsed milliseconds since the last report, divided into an average when the
        /// report is made.
        /// </summary>
        double conversionTime;
        /// <summary>
        /// Starts at 99, so the first frame timed under 99 ms replaces it; it is reset to 99 after
        /// each report.
        /// </summary>
        double minConversionTime;
        double maxConversionTime;
        double conversions;
        int usage;
        /// <summary>
        /// Buffers are allocated once at this size. The conversion size checks compare byte counts
        /// against the allocated buffer, not width and height.
        /// </summary>
        const int maxResolutionWidth = 1920;
        const int maxResolutionHeight = 1080;

        /// <summary>
        /// RtlMoveMemory copies bytes like memmove, so overlapping source and destination ranges
        /// are allowed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);

        public RGBXToNV12Converter(int converterIndex, UbiPCIInterface pciInterface)
        {
            this.converterIndex = converterIndex;
            this.pciInterface = pciInterface;
            conversionStopWatch = new Stopwatch();
            conversionTime = 0d;
            minConversionTime = 99d;
            maxConversionTime = 0d;
            conversions = 0d;
            usage = 0;
        }

        public int ConverterIndex
        {
            get { return converterIndex; }
        }

        /// <summary>
        /// Orders by use count only, so sorting a pool puts the least-used converter first. Equal
        /// counts compare as 0 regardless of index.
        /// </summary>
        public int CompareTo(RGBXToNV12Converter rhs)
        {
            if (usage < rhs.usage) return -1;
            if (usage > rhs.usage) return 1;
            return 0;
        }

        /// <summary>
        /// A null or non-converter argument sorts this instance after it by returning 1.
        /// </summary>
        public int CompareTo(object o)
        {
            if (o == null) return 1;

            RGBXToNV12Converter other = o as RGBXToNV12Converter;
            if (other == null) return 1;

            return CompareTo(other);
        }

        /// <summary>
        /// Returns the count before the increment, while the trace shows the new value. For
        /// example, at usage 2 the trace says 3 and the method returns 2.
        /// </summary>
        public int IncrementUseCount()
        {
            TraceQueue.TraceOld(this, TracingLevel.DEBUG, "Incremented use count to {0} for converter {1}.", usage + 1, converterIndex);
            return usage++;
        }

        /// <summary>
        /// Never lets the count go below zero: at 0 it logs an error and returns 0 unchanged.
        /// Otherwise it returns the count before the decrement.
        /// </summary>
        public int DecrementUseCount()
        {
            if (usage == 0)
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "Cannot decrement, use count already {0} for converter {1}.", usage, converterIndex);
                return usage;
            }

            TraceQueue.TraceOld(this, TracingLevel.DEBUG, "Decremented use count to {0} for converter {1}.", usage - 1, converterIndex);
            return usage--;
        }

        public int UseCount()
        {
            return usage;
        }

        /// <summary>
        /// Releases any earlier buffers first, so a repeated Startup reallocates rather than adding
        /// to what is held. Returns false without allocating when there is no PCI interface or the
        /// index is negative.
        /// </summary>
        public bool Startup()
        {
            Shutdown();

            if (pciInterface == null) return false;
            if (converterIndex < 0) return false;

            if (!AllocateDMAMemory(maxResolutionWidth, maxResolutionHeight, UbiPixelFormat.RGBA))
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "Unable to start: failed to allocate DMA frame buffers for converter {0}.", converterIndex);
                // Frees whatever the failed attempt did allocate, such as the input buffers when
                // only the output allocation failed.
                Shutdown();
                return false;
            }
            return true;
        }

        public void Shutdown()
        {
            DeallocateDMAMemory();
        }

        /// <summary>
        /// The array is assigned before the loop, so a failure part way returns false with earlier
        /// entries filled and the rest null. pciInterface must be a PCIExpressInterface at runtime,
        /// or the cast throws.
        /// </summary>
        bool AllocateDMAMemory(int width, int height, UbiPixelFormat pixelDepth, out DMAMemory[] dmaMemory)
        {
            dmaMemory = new DMAMemory[maxBuffers];

            // round the buffer size up to the next thousand bytes
            int byteCount = Calrevel.IO.Packets.Ubi.Extensions.GetByteCount(pixelDepth, width * height);
            // Integer division followed by +1 always adds a block. For example, 8,294,400 bytes
            // becomes 8294, then 8295, then 8,295,000, and an exact 2000 becomes 3000.
            byteCount /= 1000;
            byteCount++;
            byteCount *= 1000;

            for (int i = 0; i < dmaMemory.Length; i++)
            {
                dmaMemory[i] = ((PCIExpressInterface)pciInterface).AllocateDMAMemory((uint)byteCount);
                if (dmaMemory[i] == null)
                {
                    TraceQueue.TraceOld(this, TracingLevel.ERROR, "Unable to start: failed to allocate DMA frame buffer {0} of {1}.", i + 1, dmaMemory.Length);
                    return false;
                }
            }
            return true;
        }

        bool AllocateDMAMemory(int width, int height, UbiPixelFormat pixelDepth)
        {
            // Input buffers use the format passed in (RGBA from Startup) and output buffers always
            // use NV12, both at the same width and height.
            if (!AllocateDMAMemory(width, height, pixelDepth, out reachbackFrameRGBX))
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "Unable to start: failed to allocate DMA frame buffers for RGBX.");
                return false;
            }

            if (!AllocateDMAMemory(width, height, UbiPixelFormat.NV12, out reachbackFrameNV12))
            {
                TraceQueue.TraceOld(this, TracingLevel.ERROR, "Unable to start: failed to allocate DMA frame buffers for NV12.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each array entry is cleared after release, so a second Shutdown does not release the
        /// same buffers again.
        /// </summary>
        void DeallocateDMAMemory()
        {
            DeallocateDMAMemory(reachbackFrameRGBX);
            DeallocateDMAMemory(reachbackFrameNV12);
        }

        /// <summary>
        /// Null arrays and null entries are skipped, and nothing is released while pciInterface is
        /// null.
        /// </summary>
        void DeallocateDMAMemory(DMAMemory[] dmaMemory)
        {
            if (dmaMemory == null) return;

            for (int i = 0; i < dmaMemory.Length; i++)
            {
                if (dmaMemory[i] != null && pciInterface != null)
                {
                    ((PCIExpressInterface)pciInterface).ReleaseDMAMemory(dmaMemory[i], true);
                    dmaMemory[i] = null;
                }
            }
        }

        /// <summary>
        /// Copies only when the size is positive and fits the input buffer. Otherwise nothing is
        /// copied, and the overload below repeats the check and returns a failed result.
        /// </summary>
        public CommandResult ConvertRGBXToNV12(IntPtr rawData, int imageDataStartOffset, int width, int height, int desktopBmpSize, UbiPixelFormat desktopBmpPixelFormat)
        {
            if (desktopBmpSize > 0 && desktopBmpSize <= reachbackFrameRGBX[0].NumberOfBytes)
            {
                CopyMemory(reachbackFrameRGBX[0].DataBuffer, rawData, (uint)desktopBmpSize);
            }
            return ConvertRGBXToNV12(reachbackFrameRGBX[0], imageDataStartOffset, width, height, desktopBmpSize, desktopBmpPixelFormat);
        }

        /// <summary>
        /// rawData may be any DMA buffer, yet its size is checked against this converter's own
        /// input buffer. On any failure the result has Success false and a zero pointer.
        /// </summary>
        public CommandResult ConvertRGBXToNV12(DMAMemory rawData, int imageDataStartOffset, int width, int height, int desktopBmpSize, UbiPixelFormat desktopBmpPixelFormat)
        {
            RGBXToNV12ConverterResult result = new RGBXToNV12ConverterResult();
            result.Success = false;
            result.NV12ImageDataPointer = IntPtr.Zero;
            result.AvgConversionTimeInMS = 0d;
            result.MaxConversionTimeInMS = 0d;

            if (desktopBmpSize <= 0 || desktopBmpSize > reachbackFrameRGBX[0].NumberOfBytes)
            {
                return result;
            }

            // Restart clears any time left over from an earlier call that returned before Stop.
            conversionStopWatch.Restart();

            // Only RGBA takes the RGBA path; every other format goes to the RGB call. Width and
            // height are narrowed to ushort for the hardware call.
            if (desktopBmpPixelFormat == UbiPixelFormat.RGBA)
            {
                if (!pciInterface.ConvertVideoFrameFromRGBAToNV12(converterIndex, rawData, imageDataStartOffset, reachbackFrameNV12[0], (ushort)width, (ushort)height).Success)
                {
                    TraceQueue.TraceOld(this, TracingLevel.ERROR, "Failed to convert video frame from RGBA to NV12.");
                    return result;
                }
            }
            else
            {
                if (!pciInterface.ConvertVideoFrameFromRGBToNV12(converterIndex, rawData, imageDataStartOffset, reachbackFrameNV12[0], (ushort)width, (ushort)height).Success)
                {
                    TraceQueue.TraceOld(this, TracingLevel.ERROR, "Failed to convert video frame from RGB to NV12.");
                    return result;
                }
            }

            conversionStopWatch.Stop();

            // ElapsedMilliseconds counts whole milliseconds, so very fast frames record 0.
            double elapsed = conversionStopWatch.ElapsedMilliseconds;
            if (elapsed < minConversionTime) minConversionTime = elapsed;
            if (elapsed > maxConversionTime) maxConversionTime = elapsed;
            conversionTime += elapsed;

            // The test reads the count before the increment, so a report fires on the 32nd
            // conversion after a reset (31 > 30) and the sum is divided by 32. Results from other
            // calls leave the timing fields at 0.
            if (conversions++ > 30d)
            {
                conversionTime /= conversions;
                result.AvgConversionTimeInMS = conversionTime;
                result.MinConversionTimeInMS = minConversionTime;
                result.MaxConversionTimeInMS = maxConversionTime;

                TraceQueue.TraceOld(this, TracingLevel.INFO, "RGBX to NV12 conversion time min {0}ms, avg {1}ms, max {2}ms for converter {3}", minConversionTime, conversionTime, maxConversionTime, converterIndex);

                conversionTime = 0d;
                conversions = 0d;
                minConversionTime = 99d;
                maxConversionTime = 0d;
            }

            result.Success = true;
            // The pointer stays valid only until the next conversion or Shutdown. The NV12 size
            // comes from width and height, not from the input size.
            result.NV12ImageDataPointer = reachbackFrameNV12[0].DataBuffer;
            result.NV12DesktopBmpSize = Calrevel.IO.Packets.Ubi.Extensions.GetByteCount(UbiPixelFormat.NV12, width, height);
            return result;
        }
    }
}
