/*
 * Shares a fixed 80-fps encoding budget between sources, with the free part kept as a pool of
 * 5-fps slots. A request that fits the free pool is granted in full. Otherwise the rates of all
 * non-mandatory sources are pooled with the free fps. A mandatory newcomer then takes its full
 * request, and the rest is dealt back in 5-fps steps to the non-mandatory sources, including a
 * non-mandatory newcomer. Releasing a source feeds its rate, plus all non-mandatory rates, through
 * the same redistribution. The source list and the slot pool are shared state, guarded by locking
 * on the instance.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using FENVAVEL.Logging;

namespace ValreTro.Roles.Encoder
{
    public class EncoderFPSManager
    {
        const int minFPSPerNonUVIOSource = 5;
        const int maxEncodingFPSCapacity = 80;
        /// <summary>
        /// Free capacity, held as 5-fps slots. It starts with 16 slots, which is 80 fps.
        /// </summary>
        List<FPS> availableFPS;
        List<SourceFPS> sources;

        public class FPS
        {
            private int framesPerSecond;
            private int keepFrameModulus;
            private int skipFrameModulus;

            /// <summary>
            /// Setting the rate derives the moduli against 30 input frames. For 12: keep = 30/12 =
            /// 2, remainder 6, skip = 30/6 = 5. For 10: keep 3, skip 0. For 0 or below: keep 1,
            /// skip 0.
            /// </summary>
            public int fps
            { 
                get
                {
                    return framesPerSecond;
                }
                set
                {
                    framesPerSecond = value;
                    if (fps > 0)
                    {
                        keepFrameModulus = 30 / fps;
                        skipFrameModulus = 30 % fps;
                        if (skipFrameModulus > 0)
                        {
                            skipFrameModulus = 30 / skipFrameModulus;
                        }
                    }
                    else
                    {
                        keepFrameModulus = 1;
                        skipFrameModulus = 0;
                    }
                }
            }

            public int KeepFrameModulus
            {
                get
                {
                    return keepFrameModulus;
                }
            }

            public int SkipFrameModulus
            {
                get
                {
                    return skipFrameModulus;
                }
            }

            /// <summary>
            /// The moduli are not derived here. They stay 1 and 0 until fps is assigned through the
            /// property.
            /// </summary>
            public FPS(int fps = 5)
            {
                framesPerSecond = fps;
                keepFrameModulus = 1;
                skipFrameModulus = 0;
            }
        }

        public class SourceFPS
        {
            public int SourceID { get; set; }
            public int RequestedFPS { get; set; }
            public bool FPSMandatory { get; set; }
            public FPS ActualFPS { get; set; }

            /// <summary>
            /// A new source starts at 0 actual fps. It only gets a rate through AcquireFPS.
            /// </summary>
            public SourceFPS(int sourceID, int requestedFPS = 30, bool fpsMandatory = false)
            {
                SourceID = sourceID;
                RequestedFPS = requestedFPS;
                FPSMandatory = fpsMandatory;
                ActualFPS = new FPS(0);
            }
        }

        public EncoderFPSManager()
        {
            availableFPS = new List<FPS>();
            for (int c = 0; c < maxEncodingFPSCapacity; c += minFPSPerNonUVIOSource)
            {
                availableFPS.Add(new FPS(minFPSPerNonUVIOSource));
            }
            sources = new List<SourceFPS>();
        }

        /// <summary>
        /// Sums the free slots, for example 80 on a fresh manager.
        /// </summary>
        public int AvailableFPS()
        {
            return availableFPS.Sum(fps => fps.fps);
        }

        public int MaxEncodingFPSCapacity()
        {
            return maxEncodingFPSCapacity;
        }

        public bool Startup()
        {
            return true;
        }

        /// <summary>
        /// Empties both the source list and the slot pool. Startup does not refill the pool, so
        /// AvailableFPS returns 0 afterwards.
        /// </summary>
        public void Shutdown()
        {
            sources.Clear();
            availableFPS.Clear();
        }

        /// <summary>
        /// Success is judged by the source's actual rate after allocation. A rejected source stays
        /// at 0 fps.
        /// </summary>
        public bool AcquireFPS(SourceFPS sourceFPS)
        {
            if (sourceFPS == null)
                return false;

            if (sourceFPS.RequestedFPS <= 0)
            {
                TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "Invalid RequestedFPS {0} for source ID {1}.", sourceFPS.RequestedFPS, sourceFPS.SourceID);
                return false; // invalid request
            }

            lock (this)
            {
                AcquireFPSInternal(sourceFPS);
            }

            if (sourceFPS.ActualFPS.fps == 0)
            {
                TraceQueue.TraceOld(this, TracingLevel.VERBOSE, "Encoder cannot encode with RequestedFPS {0} for source ID {1}.", sourceFPS.RequestedFPS, sourceFPS.SourceID);
                return false; // insufficient FPS since we cannot assign more FPS to the mandatory source
            }

            return true;
        }

        private void AcquireFPSInternal(SourceFPS sourceFPS)
        {
            int available = 0;

            lock (this)
            {
                available = availableFPS.Sum(fps => fps.fps );

                if (available >= sourceFPS.RequestedFPS)
                {
                    // Slots are taken rounding up, so a request that is not a multiple of
                    // 5, such as 12, takes 3 slots while being granted 12.
                    int slotsAcquired = ((sourceFPS.RequestedFPS + minFPSPerNonUVIOSource - 1)/minFPSPerNonUVIOSource);
                    availableFPS.RemoveRange(0, slotsAcquired);

                    sources.Add(sourceFPS);
                    sourceFPS.ActualFPS.fps = sourceFPS.RequestedFPS;

                    return;
                }
            }

            // Both branches call the same method, which reads FPSMandatory itself to apply the
            // right rule.
            if (sourceFPS.FPSMandatory)
                AcquireFPSForSourceInternal(available, sourceFPS); // add a mandatory source anyway, and reduce FPS from other sources
            else
                AcquireFPSForSourceInternal(available, sourceFPS);
            return;
        }

        /// <summary>
        /// Runs when the free pool cannot cover the request. It pools the free fps with every
        /// non-mandatory source's current rate and then redistributes that total.
        /// </summary>
        private void AcquireFPSForSourceInternal(int available, SourceFPS sourceFPS)
        {
            int availableFromSources = 0;
            int sourceCount = 0;
            Dictionary<int, SourceFPS> sourcesCopy = new Dictionary<int, SourceFPS>();
            // A non-mandatory newcomer joins the copies at 0 fps so it shares the redistribution.
            // A mandatory one is granted its full request separately below.
            if(!sourceFPS.FPSMandatory)
                sourcesCopy.Add(sourceFPS.SourceID, new SourceFPS(sourceFPS.SourceID, sourceFPS.RequestedFPS, sourceFPS.FPSMandatory));

            availableFromSources = 0;
            sourceCount = 0;
            CalculateAvailableFPSInternal(ref availableFromSources, ref sourceCount, ref sourcesCopy);

            int totalAvailable = available + availableFromSources;
            if (sourceFPS.FPSMandatory)
            {
                if (totalAvailable < sourceFPS.RequestedFPS)
                    return; // insufficient FPS
            }
            else
            {
                // Fair-share floor of 5 fps for each non-mandatory source plus the newcomer.
                // Example: 3 sources holding 75 and 5 free give 80, which is at least 20, so the
                // request is accepted.
                if (totalAvailable < ((sourceCount+1) * minFPSPerNonUVIOSource))
                    return; // not enough FPS to fairly share to other device
            }

            lock (this)
            {
                sources.Add(sourceFPS);

                // The pool holds only 5-fps slots, so available/5 removes every free slot; that
                // fps is already counted in totalAvailable.
                if (available > 0)
                {
                    int slotsAcquired = (available/minFPSPerNonUVIOSource);
                    availableFPS.RemoveRange(0, slotsAcquired);
                }
            }

            if (sourceFPS.FPSMandatory)
            {
                sourceFPS.ActualFPS.fps = sourceFPS.RequestedFPS;
                totalAvailable -= sourceFPS.RequestedFPS;
            }
            RedistributeFPSInternal(totalAvailable, sourcesCopy);
        }

        /// <summary>
        /// Collects every non-mandatory source's rate and count. It also records a 0-fps copy of
        /// each source for redistribution.
        /// </summary>
        private void CalculateAvailableFPSInternal(ref int availableFromSources, ref int sourceCount, ref Dictionary<int, SourceFPS> sourcesCopy)
        {
            lock (this)
            {
                // loop through all sources to find out ready to reduce FPS

                foreach (var s in sources)
                {
                    // Mandatory sources are never reduced; the others, including those at 0 fps,
                    // give up their whole current rate to the pool.
                    int fpsActive = s.ActualFPS.fps;
                    if (!s.FPSMandatory)
                    {
                        availableFromSources += fpsActive;
                        sourceCount++;
                        // An existing copy with the same ID, such as the newcomer's, is replaced
                        // by the fresh 0-fps copy.
                        if (sourcesCopy.ContainsKey(s.SourceID))
                            sourcesCopy.Remove(s.SourceID);
                        sourcesCopy.Add(s.SourceID, new SourceFPS(s.SourceID, s.RequestedFPS, s.FPSMandatory));
                    }
                }
            }
        }

        /// <summary>
        /// Deals the budget out 5 fps at a time, in dictionary enumeration order, to copies below
        /// their request, and stops when the budget is spent or no copy wants more. Example: 30 fps
        /// with A wanting 30 and B wanting 10 ends with B at 10 and A at 20. A request of 12 ends
        /// at 15, because steps are whole 5s.
        /// </summary>
        private void RedistributeFPSInternal(int totalAvailable, Dictionary<int, SourceFPS> sourcesCopy)
        {
            while (totalAvailable > 0)
            {
                bool redistributed = true;

                foreach (var s in sourcesCopy)
                {
                    if (s.Value.ActualFPS.fps < s.Value.RequestedFPS)
                    {
                        s.Value.ActualFPS.fps += minFPSPerNonUVIOSource;
                        totalAvailable -= minFPSPerNonUVIOSource;
                        redistributed = false;
                    }

                    if (totalAvailable <= 0)
                    {
                        break;
                    }
                }

                if (redistributed)
                {
                    break; // finish redistribution
                }
            }

            // Writes the copies' rates back to the real non-mandatory sources. A source without a
            // copy is set to 0.
            lock (this)
            {
                foreach (var s in sources)
                {
                    SourceFPS fps = null;
                    if (!s.FPSMandatory)
                    {
                        s.ActualFPS.fps = 0;
                        if (sourcesCopy.TryGetValue(s.SourceID, out fps))
                        {
                            s.ActualFPS.fps = fps.ActualFPS.fps;
                        }
                    }
                }

                // The leftover returns to the pool rounded up to whole slots: 7 fps left adds 2
                // slots, which is 10 fps. A negative or zero leftover adds none.
                for (int r = 0; r < totalAvailable; r += minFPSPerNonUVIOSource)
                {
                    availableFPS.Add(new FPS(minFPSPerNonUVIOSource));
                }
            }
        }

        public void ReleaseFPS(SourceFPS sourceFPS)
        {
            if (sourceFPS == null)
                return;

            lock (this)
            {
                ReleaseFPSInternal(sourceFPS);
            }
        }

        /// <summary>
        /// The budget is the released source's rate plus every remaining non-mandatory rate. Free
        /// slots already in the pool are left untouched.
        /// </summary>
        private void ReleaseFPSInternal(SourceFPS sourceFPS)
        {
            int framesRelease = sourceFPS.ActualFPS.fps;
            int availableFromSources = 0;
            int sourceCount = 0;
            Dictionary<int, SourceFPS> sourcesCopy = new Dictionary<int, SourceFPS>();

            lock (this)
            {
                // The source is zeroed and removed before gathering, so its rate is counted only
                // once, through framesRelease.
                sourceFPS.ActualFPS.fps = 0;
                sources.Remove(sourceFPS);
            }

            CalculateAvailableFPSInternal(ref availableFromSources, ref sourceCount, ref sourcesCopy);

            framesRelease += availableFromSources;

            RedistributeFPSInternal(framesRelease, sourcesCopy);
        }
    }
}
