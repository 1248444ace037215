/*
 * Adds a media event channel and a video status entry point for H.264 inputs on top of InputBase.
 * MediaEvent has no default handler, so each OnMediaEvent overload drops the event when nobody is
 * subscribed. IsMediaEventSet lets a subclass skip building event data in that case.
 */
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs
{
  public abstract class H264InputBase : InputBase, IH264Input
  {
    public event MediaEventHandler MediaEvent;

    public virtual void setVideoPlayPosition(double playPosition_s, double cachedStartPosition_s, double cachedEndPosition_s)
    { }

    /// <summary>
    /// Each flag setter raises InputStatusChanged on its own, so one call can raise up to two
    /// events before the hook runs. buffering, bufferNearlyFull and playComplete reach only
    /// OnUpdateVideoStatus.
    /// </summary>
    public void updateVideoStatus(bool isInitialized, bool isPlaying, bool buffering, bool bufferNearlyFull, bool playComplete)
    {
      IsInitialized = isInitialized;
      IsPlaying = isPlaying;
      OnUpdateVideoStatus(isInitialized, isPlaying, buffering, bufferNearlyFull, playComplete);
    }
    protected virtual void OnUpdateVideoStatus(bool isInitialized, bool isPlaying, bool buffering, bool bufferNearlyFull, bool playComplete)
    { }

    public override bool IsUserInput { get { return true; } }

    protected bool IsMediaEventSet()
    {
      return MediaEvent != null;
    }
    protected void OnMediaEvent(VideoControlCommand command, long parameter = 0)
    {
      if (MediaEvent == null)
        return;
      MediaEvent(new MediaEventArgs(this, command, parameter));
    }
    protected void OnMediaEvent(MediaData mediaData, bool resetRequested = false)
    {
      if (MediaEvent == null)
        return;
      MediaEvent(new MediaEventArgs(this, mediaData, resetRequested));
    }
    protected void OnMediaEvent(MediaEventArgs args)
    {
      if (MediaEvent == null)
        return;
      MediaEvent(args);
    }
  }
}
