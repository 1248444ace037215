/*
 * Keeps an input's InputStatus and raises events when its name, resolution or status changes. Each
 * frame passed to TrackNetworkMetrics updates packet loss from the supplied fraction. When
 * timestamps are in use without advance buffering, it also updates cumulative delay and
 * volatility, computed from rings of send timestamps and local arrival times. Every accepted frame
 * also refreshes the last-arrival time, which CheckAndReportIfStale compares against
 * MaxTimeAllowedWithoutAFrameMs. Flag changes are logged and go through OnCurrentStatusChanged,
 * which filters them against the last published snapshot.
 */
using System;
using System.Drawing;
using System.Linq;

using FENVAVEL.Logging;

namespace FENVAVEL.Inputs
{
  public abstract class InputBase : IInput
  {
    public event Action<IInput> NameChanged = delegate { };
    public event Action<IInput, Size> InputResolutionChanged = delegate { };
    public event Action<IInput, InputStatus> InputStatusChanged = delegate { };

    /// <summary>
    /// A public, replaceable clock in whole milliseconds that every timing check reads. The default
    /// divides UTC ticks by 10,000 ticks per millisecond.
    /// </summary>
    public Func<long> CurrentElapsedMilliseconds = () => DateTime.UtcNow.Ticks/TimeSpan.TicksPerMillisecond;
    
    protected InputBase()
    {
      IsUsingTimestamps = false;
      IsUsingAdvanceBuffering = false;
      CompositorUpdateLock = new object();
      CurrentStatus = new InputStatus();
      // This is the baseline that OnCurrentStatusChanged compares CurrentStatus against.
      _lastInputStatus = CurrentStatus.Copy();

      ID = Guid.NewGuid();
      CompositorID = -1;
      CompositorSourceType = DecoderSourceType.CompressedVideo;
      // Field initializers run before this body, so the NameChanged raised by this assignment
      // reaches at least the empty default handler.
      Name = "IxrinixSource";

      MaxTimeAllowedWithoutAFrameMs = 2000;
    }

    public virtual void EnableAudio(bool isAudioEnabled) { }
    public virtual bool Startup() { return true; }
    public virtual void Shutdown() { return; }
    /// <summary>
    /// Staleness is re-evaluated only when this is called; nothing in this class calls it on its
    /// own.
    /// </summary>
    public void CheckAndReportIfStale()
    {
      if (!isStaleDetectionEnabled)
        return;
      reportIfAFrameWasNotRecentlyReceived();
    }

    /// <summary>
    /// Unless timestamps are in use, only turns tracking back on. The ring indexes and
    /// _lastFrameTimestamp reset, but the staleness clock does not.
    /// </summary>
    public void ResetNetworkMetricTracking()
    {
      // Turns tracking back on after a non-increasing timestamp disabled it, with timestamps in
      // use or not.
      _lastFrameTimestamp = 0;
      _ignoreNetworkMetrics = false;
      if (!IsUsingTimestamps)
        return;

      // With timestamps in use, the windows and counters are cleared, so the next 38 frames
      // rebuild history before delay and volatility are judged again. The cleared flags are then
      // published.
      Array.Clear(_frameTimestamps, 0, _frameTimestamps.Length);
      Array.Clear(_frameTimesReceived, 0, _frameTimesReceived.Length);
      Array.Clear(_avgFrameTimingDeltas, 0, _avgFrameTimingDeltas.Length);

      _cumulativeDelayMs = 0;
      CurrentStatus.ExperiencingPacketLoss = false;
      CurrentStatus.ExperiencingVolatility = false;
      CurrentStatus.ExperiencingDelay = false;
      _consecutiveFrameCounter = 0;
      _numFramesTracked = 0;
      OnCurrentStatusChanged();
    }

    public void TrackNetworkMetrics(long newFrameTimestamp_us, double currentAvgPacketLossFraction)
    {
      // After a backwards timestamp, every later frame stops here, including its staleness
      // refresh, until ResetNetworkMetricTracking clears the flag.
      if (_ignoreNetworkMetrics)
        return;

      // Equal timestamps pass, and only a strictly smaller one stops tracking. _lastFrameTimestamp
      // holds microseconds, while the rings hold milliseconds.
      if (newFrameTimestamp_us < _lastFrameTimestamp)
      {
        Log.Warn("Frame timestamp came in that were not increasing. Turning off network tracking.\r\nLast timestamp: {0} Current timestamp: {1} Frame Index: {2}\r\nFrame Timestamps: {3}\r\nFrame Time Received: {4}", _lastFrameTimestamp, newFrameTimestamp_us, _trackedFrameIndex, GetLongString(_frameTimestamps), GetLongString(_frameTimesReceived));
        _ignoreNetworkMetrics = true;
        return;
      }
      _lastFrameTimestamp = newFrameTimestamp_us;

      trackFrameTiming(newFrameTimestamp_us);
      // Packet loss is tracked even with timestamps off, because only trackFrameTiming checks
      // IsUsingTimestamps.
      trackPacketLoss(currentAvgPacketLossFraction);

      ResetTimeSinceLastFrameReceived();
    }

    protected void OnNameChanged()
    {
      NameChanged(this);
    }
    protected void OnInputResolutionChanged()
    {
      InputResolutionChanged(this, InputResolution);
    }
    protected void OnCurrentStatusChanged()
    {
      var changeType = CurrentStatus.GetChangeFrom(_lastInputStatus);
      if (changeType == InputStatus.ChangeType.None)
        return;
      // A suppressed numbers-only change leaves the snapshot untouched, so small numeric drifts
      // keep comparing against the older snapshot until something is published.
      if (!RaiseInputStatusChangedWhenOnlyNumbersChanged && changeType == InputStatus.ChangeType.NumbersOnly)
        return;
      _lastInputStatus = CurrentStatus.Copy();
      InputStatusChanged(this, CurrentStatus);
    }

    private void reportIfAFrameWasNotRecentlyReceived()
    {
      // Both this method and checkDelay write currentDelay_ms, so the field holds whichever ran
      // last.
      var delay = GetMillisecondsSinceFrameReceived();
      CurrentStatus.currentDelay_ms = delay;
      if (!CurrentStatus.SourceStale)
      {
        // The comparison is strictly greater: with the 2000 ms default, a 2000 ms gap is fresh and
        // 2001 ms is stale. Clearing uses the same bound, so there is no hysteresis band.
        if (delay > MaxTimeAllowedWithoutAFrameMs)
        {
          Log.Warn("Input {0} hasn't received a frame in {1} ms", this, delay);
          CurrentStatus.SourceStale = true;
          OnCurrentStatusChanged();
        }
      }
      else if (delay <= MaxTimeAllowedWithoutAFrameMs)
      {
        Log.Warn("Input {0} received a frame and is no longer considered stale.", this);
        CurrentStatus.SourceStale = false;
        OnCurrentStatusChanged();
      }
    }
    private int GetMillisecondsSinceFrameReceived()
    {
      // Gaps past int's range are held at its maximum. Before any frame the baseline is 0, so the
      // gap is the whole clock value and the source shows stale at once.
      return (int)Math.Min(int.MaxValue, CurrentElapsedMilliseconds() - _millisecondsLastFrameWasReceived);
    }

    private string GetLongString(long[] data)
    {
      // Produces text such as ['1', '2', '3'] for log messages.
      return string.Format("['{0}']", string.Join("', '", data.Select(d => d.ToString())));
    }

    /// <summary>
    /// Only exactly 90 or -90 swaps the sides, so 1920x1080 becomes 1080x1920; 180, 270 and any
    /// other angle leave the size unchanged.
    /// </summary>
    private static Size RotateResolution(Size origResolution, int angle)
    {
      if (angle == 90 || angle == -90)
        return new Size(origResolution.Height, origResolution.Width);

      return origResolution;
    }
    protected void ResetTimeSinceLastFrameReceived()
    {
      _millisecondsLastFrameWasReceived = CurrentElapsedMilliseconds();
    }

    private void trackFrameTiming(long newFrameTimestamp_us)
    {
      // Timestamping is turned off on the streaming side and we don't want to spew messages here.
      if (!IsUsingTimestamps || IsUsingAdvanceBuffering)
        return;

      var newFrameTimestamp_ms = newFrameTimestamp_us/1000;
      var currentMilliseconds = CurrentElapsedMilliseconds();

      // The slot about to be overwritten holds the frame from eight calls ago, so the deltas below
      // span eight frames, not one.
      var lastFrameTimestamp = _frameTimestamps[_trackedFrameIndex];
      var lastFrameTimeReceived = _frameTimesReceived[_trackedFrameIndex];

      _frameTimestamps[_trackedFrameIndex] = newFrameTimestamp_ms;
      _frameTimesReceived[_trackedFrameIndex] = currentMilliseconds;

      // Because of the post-increment check below, calls 1 to 38 (8*4 + 6) only fill the ring, and
      // the 39th is the first to compute deltas.
      _trackedFrameIndex = (_trackedFrameIndex + 1)%_frameTimestamps.Length;

      // At slow build, we don't have enough frames yet to track the values. Copy the last values and record the new ones.
      if (_numFramesTracked++ < NumFramesBeforeTracking)
        return;

      // For example, the frame eight back was sent at 1000 ms and received at 5000 ms, and the new
      // one is sent at 1267 ms and received at 5300 ms. The send gap is 267 ms and the receive gap
      // 300 ms, so the change is 33 ms of extra lag, and the stored average is 33/8 = 4. A
      // negative value means frames arrived faster than they were sent.
      var deltaFromSendingFrames = newFrameTimestamp_ms - lastFrameTimestamp;
      var deltaChangeFromReceivingFrames = currentMilliseconds - lastFrameTimeReceived - deltaFromSendingFrames;
      var averageDeltaChange = deltaChangeFromReceivingFrames/_frameTimestamps.Length;

      // The volatility ring gets the eight-frame change divided by eight, while checkDelay gets
      // the raw change. The ring wraps every 30 entries.
      _avgFrameTimingDeltas[_secondOrderTrackedFrameIndex] = averageDeltaChange;
      _secondOrderTrackedFrameIndex = (_secondOrderTrackedFrameIndex + 1)%SecondOrderTrackingWindowSize;

      checkDelay(deltaChangeFromReceivingFrames);
      checkVolatility();
    }
    private void trackPacketLoss(double currentAvgPacketLossFraction)
    {
      CurrentStatus.packetLossPercent = currentAvgPacketLossFraction*100.0;
      // 0.001 means 0.1%: a fraction of 0.002 sets the flag once and logs 0.2%. packetLossPercent
      // is rewritten on every frame, but only a flag change triggers OnCurrentStatusChanged.
      if (currentAvgPacketLossFraction > packetLossFractionReportThreshold)
      {
        if (!CurrentStatus.ExperiencingPacketLoss)
        {
          Log.Warn("Input {0} experiencing packet loss ({1}%)", this, currentAvgPacketLossFraction*100.0);
          CurrentStatus.ExperiencingPacketLoss = true;
          OnCurrentStatusChanged();
        }
      }
      else if (CurrentStatus.ExperiencingPacketLoss)
      {
        Log.Info("Input {0} no longer experiencing significant packet loss", this, currentAvgPacketLossFraction*100.0);
        CurrentStatus.ExperiencingPacketLoss = false;
        OnCurrentStatusChanged();
      }
    }
    private void checkVolatility()
    {
      var deviationsSum = 0L;
      // The average covers all 30 slots, including zeros not yet written after warm-up or a reset.
      // For example, ten slots at 200 and twenty at 0 give 2000/30 = 66, just over the threshold
      // of 65.
      foreach (var delta in _avgFrameTimingDeltas)
      {
        deviationsSum += Math.Abs(delta);
      }
      var avgDeviation = deviationsSum/_avgFrameTimingDeltas.Length;
      CurrentStatus.avgVolatility_us = (int) avgDeviation*1000;
      if (avgDeviation > volatilityReportThreshold)
      {
        if (!CurrentStatus.ExperiencingVolatility)
        {
          Log.Warn("Input {0} experiencing high volatility (~{1} ms)! Deltas: {2}", this, avgDeviation, GetLongString(_avgFrameTimingDeltas));
          CurrentStatus.ExperiencingVolatility = true;
          OnCurrentStatusChanged();
        }
        _consecutiveFrameCounter = 0;
      }
      else if (CurrentStatus.ExperiencingVolatility)
      {
        _consecutiveFrameCounter++;
        // Clearing the flag needs 31 consecutive readings at or below the threshold, and any high
        // reading restarts that count.
        if (_consecutiveFrameCounter > SecondOrderTrackingWindowSize)
        {
          _consecutiveFrameCounter = 0;
          CurrentStatus.ExperiencingVolatility = false;
          Log.Info("Input {0} no longer experiencing high volatility.", this);
          OnCurrentStatusChanged();
        }
      }
    }
    private void checkDelay(long recentReceiveDelay_ms)
    {
      // The total grows by the raw eight-frame change, then moves one step back per frame. For
      // example, a steady +33 adds a net 32 per frame, so starting from 0 it passes 4250 ms on the
      // 133rd frame.
      _cumulativeDelayMs += recentReceiveDelay_ms;
      nudgeCumulativeDelayTowardZero();

      CurrentStatus.currentDelay_ms = (int) _cumulativeDelayMs;
      if (_cumulativeDelayMs > cumulativeDelayReportThreshold_ms)
      {
        if (!CurrentStatus.ExperiencingDelay)
        {
          Log.Warn("Cumulative Delay for {0} is high (now {1} s)", this, _cumulativeDelayMs/1000.0);
          CurrentStatus.ExperiencingDelay = true;
          OnCurrentStatusChanged();
        }
      }
      else if (_cumulativeDelayMs < cumulativeDelayReportThreshold_ms && CurrentStatus.ExperiencingDelay)
      {
        Log.Info("Cumulative Delay recovered to {0} s for {1}.", _cumulativeDelayMs/1000.0, this);
        CurrentStatus.ExperiencingDelay = false;
        OnCurrentStatusChanged();
      }
    }
    private void nudgeCumulativeDelayTowardZero()
    {
      if (_cumulativeDelayMs > 0)
        _cumulativeDelayMs--;
      else
        _cumulativeDelayMs++;
    }

    public abstract bool IsUserInput { get; }

    /// <summary>
    /// Name reads and writes this, and its setter raises NameChanged only when the stored value
    /// differs.
    /// </summary>
    protected virtual string NameBacking { get; set; }

    /// <summary>
    /// Parallel 8-slot rings indexed by _trackedFrameIndex: send timestamps in ms here, and local
    /// arrival times in the next array.
    /// </summary>
    private readonly long[] _frameTimestamps = new long[TrackingMovingWindowSize];
    // This is the corresponding array of local time that corresponds to the timestamp of the frame just received.
    private readonly long[] _frameTimesReceived = new long[TrackingMovingWindowSize];
    // In an effort to capture multiscale stability, rather than generating confusing numbers e.g. derivative of jitter rate... track as the derivative of timeReceived-timestamp
    private readonly long[] _avgFrameTimingDeltas = new long[SecondOrderTrackingWindowSize];

    /// <summary>
    /// The thresholds are a loss fraction, a mean absolute per-frame deviation in ms, and a
    /// cumulative delay in ms.
    /// </summary>
    private const double packetLossFractionReportThreshold = 0.001;
    private const long volatilityReportThreshold = 65;
    private const long cumulativeDelayReportThreshold_ms = 4250;
    private const int TrackingMovingWindowSize = 8;
    private const int SecondOrderTrackingWindowSize = 30;
    // Number of idx in the tracking fifo below which, the playout buffer tracker just copies values for first-pass buffer building.
    private const int NumFramesBeforeTracking = TrackingMovingWindowSize * 4 + 6;
    // How long we will let a source idle without receiving a frame before it is considered stale.
    protected int MaxTimeAllowedWithoutAFrameMs;

    protected virtual bool isStaleDetectionEnabled { get { return true; } }

    public bool RaiseInputStatusChangedWhenOnlyNumbersChanged { get; set; }
    public bool IsAudioEnabled { get; protected set; }
    public bool IsAudioSupported { get; protected set; }
    public InputStatus CurrentStatus { get; private set; }
    public Guid ID { get; private set; }
    public virtual bool IsRunning { get; protected set; }
    public string Name
    {
      get { return NameBacking; }
      protected set
      {
        if (NameBacking != value)
        {
          NameBacking = value;
          OnNameChanged();
        }
      }
    }
    /// <summary>
    /// The getter returns the rotated size, while the setter stores and compares the unrotated one.
    /// After a 90-degree rotation, writing back the value just read therefore counts as a change.
    /// </summary>
    public virtual Size InputResolution
    {
      get { return RotateResolution(inputResolution, rotation); }
      set
      {
        if (inputResolution != value)
        {
          inputResolution = value;
          OnInputResolutionChanged();
        }
      }
    }
    public int Rotation
    {
      get { return rotation; }
      set
      {
        if (rotation != value)
        {
          rotation = value;
          OnInputResolutionChanged();
        }
      }
    }
    public virtual bool IsInputConnected
    {
      get { return CurrentStatus.connected; }
      protected set
      {
        if (CurrentStatus.connected != value)
        {
          CurrentStatus.connected = value;
          OnCurrentStatusChanged();
        }
      }
    }
    /// <summary>
    /// This setter and IsPlaying are set-only. H264InputBase.updateVideoStatus drives both, and
    /// each raises its own status event when its value changes.
    /// </summary>
    protected bool IsInitialized
    {
      set
      {
        if (CurrentStatus.initialized != value)
        {
          CurrentStatus.initialized = value;
          OnCurrentStatusChanged();
        }
      }
    }
    protected bool IsPlaying
    {
      set
      {
        if (CurrentStatus.playing != value)
        {
          CurrentStatus.playing = value;
          OnCurrentStatusChanged();
        }
      }
    }

    public object CompositorUpdateLock { get; private set; }
    public virtual int CompositorID { get; set; }
    public virtual DecoderSourceType CompositorSourceType { get; set; }
    public virtual UbiPixelFormat CompositorImageFormat { get; set; }
    public virtual Size CompositedResolution { get; set; }
    public DateTime LastThumbnailUpdate { get; set; }
    public bool IsUsingTimestamps { get; set; }
    public bool IsUsingAdvanceBuffering { get; set; }

    private InputStatus _lastInputStatus;
    private Size inputResolution;
    private int rotation;

    private int _trackedFrameIndex;
    private uint _numFramesTracked;
    private long _lastFrameTimestamp;
    private bool _ignoreNetworkMetrics;

    private int _secondOrderTrackedFrameIndex;

    private long _cumulativeDelayMs;
    private int _consecutiveFrameCounter;

    private long _millisecondsLastFrameWasReceived;

    private static readonly TraceQueue Log = new TraceQueue("InputBase");
  }
}
