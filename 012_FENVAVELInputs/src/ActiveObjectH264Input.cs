/*
 * Wraps an IH264Input so its two H.264 calls run on the command active object and its MediaEvent
 * is raised again from the event active object. The same wrapped instance is also given to
 * ActiveObjectInput, which forwards the common input members and events. This class keeps its own
 * IH264Input-typed reference for the H.264-only calls.
 */
using System;
using FENVAVEL.Concurrency;

namespace FENVAVEL.Inputs
{
  public class ActiveObjectH264Input : ActiveObjectInput, IH264Input
  {
    public event MediaEventHandler MediaEvent = delegate { };

    public ActiveObjectH264Input(IActiveObject commandActiveObject, IActiveObject evenActiveObject, IH264Input wrappedInput)
      : base(commandActiveObject, evenActiveObject, wrappedInput)
    {
      _wrappedInput = wrappedInput;
      // Raising is queued rather than done inline, so subscribers run from the event active object
      // after the wrapped handler call has returned.
      _wrappedInput.MediaEvent += m => EnqueueEvent(() => MediaEvent(m));
    }

    /// <summary>
    /// Void calls go through the non-blocking overload, so the wrapped call may still be pending
    /// when this returns.
    /// </summary>
    public void setVideoPlayPosition(double playPosition_s, double cachedStartPosition_s, double cachedEndPosition_s)
    { EnqueueCommand(i => i.setVideoPlayPosition(playPosition_s, cachedStartPosition_s, cachedEndPosition_s)); }

    public void updateVideoStatus(bool isInitialized, bool isPlaying, bool buffering, bool bufferNearlyFull, bool playComplete)
    { EnqueueCommand(i => i.updateVideoStatus(isInitialized, isPlaying, buffering, bufferNearlyFull, playComplete)); }

#region Command Queueing

    private void EnqueueCommand(Action<IH264Input> work)
    {
      EnqueueCommand(_wrappedInput, work);
    }
    private T EnqueueCommand<T>(Func<IH264Input, T> work)
    {
      return EnqueueCommand(_wrappedInput, work);
    }

#endregion // Command Queueing

#region Private Members

    private readonly IH264Input _wrappedInput;

#endregion // Private Members
  }
}
