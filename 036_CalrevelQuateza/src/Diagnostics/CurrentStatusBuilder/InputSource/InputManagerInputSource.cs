/*
 * Measures each input's media traffic over a sliding time window and reports its throughput, frame
 * rate and frame-size range. Inputs are registered through InputAdded and InputRemoved. MediaEvent
 * appends a timestamped byte count, but only for inputs that are registered. A repeating timer,
 * and every call to GetNetworkInputUsage, drops events older than the window. The _inputData lock
 * guards which inputs exist, and each event list has its own lock. Readers work on copies of the
 * dictionary and of each list, so no lock is held while the figures are computed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using static Calrevel.Messaging.DiagnosticExchange.CurrentStatus;
using Timer = System.Timers.Timer;
using System.Timers;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.InputSource
{
    public class InputManagerInputSource : IInputSource
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(InputManagerInputSource));
        private static readonly TraceQueue StatisticsLog = new TraceQueue("Calrevel.Quateza.Statistics.MediaEvent");
        private readonly FENVAVEL.Inputs.IInputManager _inputManager;
        /// <summary>
        /// Window length in seconds, which is also the timer period; for example, 10 gives a 10000
        /// ms interval.
        /// </summary>
        private readonly int _secondsToAverageOver;
        private readonly Dictionary<FENVAVEL.Inputs.IInput, List<InputMediaEvent>> _inputData;
        private readonly Timer _timer;



        public InputManagerInputSource(FENVAVEL.Inputs.IInputManager inputManager, int secondsToAverageOver)
        {
            _inputManager = inputManager;

            _inputManager.InputAdded += _inputManager_InputAdded;
            _inputManager.InputRemoved += _inputManager_InputRemoved;
            _inputManager.MediaEvent += _inputManager_MediaEvent;

            _secondsToAverageOver = secondsToAverageOver;
            _inputData = new Dictionary<FENVAVEL.Inputs.IInput, List<InputMediaEvent>>();

            _timer = new Timer(secondsToAverageOver * 1000);
            _timer.AutoReset = true;
            _timer.Elapsed += (s, e) => ClearOldEvents();
            _timer.Start();
        }

        private void ClearOldEvents()
        {
            // With a 10-second window at 12:00:30, every event stamped before 12:00:20 is removed.
            var expiredTime = DateTime.Now.AddSeconds(-1 * _secondsToAverageOver);
            // The loop runs over a copy so that adds and removals under the _inputData lock cannot
            // disturb it. The copy holds the same list objects, so this pruning changes the live
            // lists.
            foreach (var input in GetInputDataCopy())
            {
                lock (input.Value)
                {
                    input.Value.RemoveAll(e => e.Time < expiredTime);
                }
            }
        }

        private Dictionary<FENVAVEL.Inputs.IInput, List<InputMediaEvent>> GetInputDataCopy()
        {
            lock (_inputData)
            {
                // Shallow copy: the keys and list instances are shared with _inputData, and only
                // the dictionary itself is new.
                return new Dictionary<FENVAVEL.Inputs.IInput, List<InputMediaEvent>>(_inputData);
            }
        }

        private class InputMediaEvent
        {
            public int Bytes { get; set; }
            public DateTime Time { get; set; }
        }

        void _inputManager_MediaEvent(FENVAVEL.Inputs.MediaEventArgs args)
        {
            List<InputMediaEvent> inputEvents = null;

            // Events without media data are dropped before the statistics trace, so they leave no
            // trace at all.
            if (args.mediaData == null || args.mediaData.Media == null)
                return;

            if(StatisticsLog.IsTraceEnabled)
                StatisticsLog.Trace("Input: {0}, Frame Size: {1}", args.Input.Name, args.mediaData.Media.Length);
            lock (_inputData)
            {
                // Events for inputs never added, or already removed, are discarded. The list lock
                // is taken only after the dictionary lock is released.
                if (!_inputData.TryGetValue(args.Input, out inputEvents))
                    return;
            }

            var e = new InputMediaEvent { Bytes = args.mediaData.Media.Length, Time = DateTime.Now };

            lock(inputEvents)
            {
                inputEvents.Add(e);
            }
        }

        void _inputManager_InputRemoved(object sender, FENVAVEL.Inputs.IInput inputRemoved)
        {
            lock(_inputData)
            {
                _inputData.Remove(inputRemoved);
            }
        }

        void _inputManager_InputAdded(object sender, FENVAVEL.Inputs.IInput inputAdded)
        {
            lock(_inputData)
            {
                // Adding an input that is already present replaces its list, which discards the
                // events collected so far.
                _inputData[inputAdded] = new List<InputMediaEvent>();
            }
        }

        public List<NetworkInput> GetNetworkInputUsage()
        {
            // Pruning first makes the figures cover only the last window.
            ClearOldEvents();

            var usage = new List<NetworkInput>();
            try
            {
                foreach (var input in GetInputDataCopy())
                {
                    List<InputMediaEvent> inputEvents;
                    lock (input.Value)
                    {
                        inputEvents = input.Value.ToList();
                    }

                    var smallestFrame = 0;
                    var largestFrame = 0;
                    var bytesPerSecond = 0.0;
                    var fps = 0.0;
                    // A time span needs at least two events; with zero or one event, every
                    // reported figure stays 0.
                    if (inputEvents.Count > 1)
                    {
                        var earliestEventTime = DateTime.MaxValue;
                        var latestEventTime = DateTime.MinValue;
                        smallestFrame = int.MaxValue;
                        largestFrame = int.MinValue;
                        var totalBytes = 0;
                        foreach (var e in inputEvents)
                        {
                            if (e.Time < earliestEventTime) earliestEventTime = e.Time;
                            if (e.Time > latestEventTime) latestEventTime = e.Time;
                            var bytes = e.Bytes;
                            totalBytes += bytes;
                            if (bytes < smallestFrame) smallestFrame = bytes;
                            if (bytes > largestFrame) largestFrame = bytes;
                        }
                        // Example: events at 0, 0.5 and 1.0 s carrying 1000, 2000 and 3000 bytes
                        // give totalBytes 6000 and a span of 1 s. That yields 6000 B/s and an fps
                        // of 3, because the event count, not the number of intervals, is divided
                        // by the span.
                        var totalSeconds = (latestEventTime - earliestEventTime).TotalSeconds;
                        bytesPerSecond = totalBytes / totalSeconds;
                        fps = inputEvents.Count / totalSeconds;
                    }

                    var networkInput = new NetworkInput();
                    networkInput.Name = input.Key.Name;
                    // The byte values are divided by 1024 for kB, and n0 rounds to a whole number
                    // with group separators; for example, 6000 B/s shows as "6 kB/s".
                    networkInput.DataUsage = string.Format("{0:n0} kB/s, {1:f1} FPS, Smallest Frame: {2:f1} kB, Largest Frame: {3:f1} kB",
                        bytesPerSecond / 1024, fps, smallestFrame / 1024.0, largestFrame / 1024.0);

                    usage.Add(networkInput);
                }
            }
            catch(Exception ex)
            {
                // Any exception ends the loop, and the inputs already added to usage are still
                // returned.
                Log.Warn(ex, "Error getting network input usage");
            }
            return usage;
        }
    }
}
