/*
 * Forwards every IInput member of a wrapped input through a command active object. Reads and calls
 * that return a value queue the work and block until it has produced a result. Calls to void
 * members queue the work and return at once. Events from the wrapped input are not passed straight
 * through: each is queued on the event active object and raised from there. Subclasses reuse the
 * protected generic EnqueueCommand overloads to forward members of their own wider interfaces.
 */
using System;
using System.Drawing;
using System.Threading;

using FENVAVEL.Concurrency;

namespace FENVAVEL.Inputs
{
  public class ActiveObjectInput : IInput
  {
    /// <summary>
    /// The empty default handlers let queued work invoke these events without a null check.
    /// </summary>
    public event Action<IInput> NameChanged = delegate { };
    public event Action<IInput, Size> InputResolutionChanged = delegate { };
    public event Action<IInput, InputStatus> InputStatusChanged = delegate { };

    public ActiveObjectInput(IActiveObject commandActiveObject, IActiveObject eventActiveObject, IInput wrappedInput)
    {
      _commandActiveObject = commandActiveObject;
      _eventActiveObject = eventActiveObject;
      _wrappedInput = wrappedInput;
      // The handlers attached here are never removed in this class, so the wrapped input keeps
      // feeding this wrapper for as long as both exist.
      _wrappedInput.NameChanged += n => EnqueueEvent(() => NameChanged(n));
      _wrappedInput.InputResolutionChanged += (i, s) => EnqueueEvent(() => InputResolutionChanged(i, s));
      _wrappedInput.InputStatusChanged += (i, s) => EnqueueEvent(() => InputStatusChanged(i, s));
    }

    public bool IsRunning { get { return EnqueueCommand(i => i.IsRunning); } }
    public bool IsUserInput { get { return EnqueueCommand(i => i.IsUserInput); } }

    public string Name { get { return EnqueueCommand(i => i.Name); } }
    public InputStatus CurrentStatus { get { return EnqueueCommand(i => i.CurrentStatus); } }
    public bool IsAudioSupported { get { return EnqueueCommand(i => i.IsAudioSupported); } }
    public bool IsAudioEnabled { get { return EnqueueCommand(i => i.IsAudioEnabled); } }
    public int Rotation
    {
      get { return EnqueueCommand(i => i.Rotation); }
      set { EnqueueCommand(i => i.Rotation = value); }
    }
    public bool IsInputConnected { get { return EnqueueCommand(i => i.IsInputConnected); } }
    public bool RaiseInputStatusChangedWhenOnlyNumbersChanged
    {
      get { return EnqueueCommand(i => i.RaiseInputStatusChangedWhenOnlyNumbersChanged); }
      set { EnqueueCommand(i => i.RaiseInputStatusChangedWhenOnlyNumbersChanged = value); }
    }

    public Guid ID { get { return EnqueueCommand(i => i.ID); } }
    public Size InputResolution
    {
      get { return EnqueueCommand(i => i.InputResolution); }
      set { EnqueueCommand(i => i.InputResolution = value); }
    }
    /// <summary>
    /// Only the reference to the lock object comes back through the queue. Any later locking on it
    /// happens on the caller's thread, outside the command active object.
    /// </summary>
    public object CompositorUpdateLock { get { return EnqueueCommand(i => i.CompositorUpdateLock); } }
    public int CompositorID
    {
      get { return EnqueueCommand(i => i.CompositorID); }
      set { EnqueueCommand(i => i.CompositorID = value); }
    }
    public DecoderSourceType CompositorSourceType
    {
      get { return EnqueueCommand(i => i.CompositorSourceType); }
      set { EnqueueCommand(i => i.CompositorSourceType = value); }
    }
    public UbiPixelFormat CompositorImageFormat
    {
      get { return EnqueueCommand(i => i.CompositorImageFormat); }
      set { EnqueueCommand(i => i.CompositorImageFormat = value); }
    }
    public Size CompositedResolution
    {
      get { return EnqueueCommand(i => i.CompositedResolution); }
      set { EnqueueCommand(i => i.CompositedResolution = value); }
    }
    public DateTime LastThumbnailUpdate
    {
      get { return EnqueueCommand(i => i.LastThumbnailUpdate); }
      set { EnqueueCommand(i => i.LastThumbnailUpdate = value); }
    }
    public bool IsUsingTimestamps
    {
      get { return EnqueueCommand(i => i.IsUsingTimestamps); }
      set { EnqueueCommand(i => i.IsUsingTimestamps = value); }
    }
    public bool IsUsingAdvanceBuffering
    {
      get { return EnqueueCommand(i => i.IsUsingAdvanceBuffering); }
      set { EnqueueCommand(i => i.IsUsingAdvanceBuffering = value); }
    }

    /// <summary>
    /// Blocks until the wrapped Startup has run and returns its result, or false if it threw,
    /// because the blocking overload falls back to default(bool).
    /// </summary>
    public bool Startup() { return EnqueueCommand(i => i.Startup()); }
    /// <summary>
    /// Void calls are queued without waiting, so the wrapped Shutdown may still be pending when
    /// this returns.
    /// </summary>
    public void Shutdown() { EnqueueCommand(i => i.Shutdown()); return; }
    public void EnableAudio(bool isAudioEnabled) { EnqueueCommand(i => i.EnableAudio(isAudioEnabled)); }
    public void TrackNetworkMetrics(long newFrameTimestamp_us, double currentAvgPacketLossFraction)
    { EnqueueCommand(i => i.TrackNetworkMetrics(newFrameTimestamp_us, currentAvgPacketLossFraction)); }
    public void ResetNetworkMetricTracking() { EnqueueCommand(i => i.ResetNetworkMetricTracking()); }
    public void CheckAndReportIfStale() { EnqueueCommand(i => i.CheckAndReportIfStale()); }

#region Event Queuing

    /// <summary>
    /// Queues the raising of an event at high priority. ActiveObjectH264Input also uses this for
    /// MediaEvent.
    /// </summary>
    protected void EnqueueEvent(Action work)
    {
      _eventActiveObject.Enqueue(work, true, WorkPriority.High);
    }

#endregion // Event Queuing

#region Command Queueing

    /// <summary>
    /// Typed shortcuts that fix the target to this wrapper's IInput.
    /// </summary>
    private void EnqueueCommand(Action<IInput> work)
    {
      EnqueueCommand(_wrappedInput, work);
    }
    private T EnqueueCommand<T>(Func<IInput, T> work)
    {
      return EnqueueCommand(_wrappedInput, work);
    }

    /// <summary>
    /// Queues the work and returns immediately, with no way to observe completion or failure.
    /// </summary>
    protected void EnqueueCommand<T>(T wrapped, Action<T> work)
    {
      _commandActiveObject.Enqueue(() => work(wrapped), true, WorkPriority.High);
    }
    /// <summary>
    /// Makes queued work synchronous: the queued lambda writes result, then sets the handle.
    /// WaitOne holds the caller until that happens, so the value returned is the one the work
    /// produced.
    /// </summary>
    protected TReturn EnqueueCommand<TWrapped, TReturn>(TWrapped wrapped, Func<TWrapped, TReturn> work)
    {
      var result = default(TReturn);
      var waitHandle = new ManualResetEvent(false);
      _commandActiveObject.Enqueue(() =>
      {
        // If work throws, Set is still reached and the caller gets the default value.
        try
        {
          result = work(wrapped);
        }
        finally
        {
          waitHandle.Set();
        }
      }, true, WorkPriority.High);
      // The wait has no timeout, so if the queued work never runs, the caller never returns.
      waitHandle.WaitOne();
      return result;
    }


#endregion // Command Queueing

#region Private Members

    /// <summary>
    /// _commandActiveObject runs all forwarded member access, while _eventActiveObject is used only
    /// to raise events.
    /// </summary>
    private readonly IActiveObject _commandActiveObject;
    private readonly IActiveObject _eventActiveObject;
    private readonly IInput _wrappedInput;

#endregion // Private Members
  }
}
