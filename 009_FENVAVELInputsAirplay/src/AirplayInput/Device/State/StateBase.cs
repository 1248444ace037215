/*
 * Base for every device state. Commands that mean the same in each state are forwarded to the
 * context or trigger state switches, and unhandled commands log a warning and return defaults.
 * Subclasses register work to run on enter and exit instead of overriding those methods. The
 * context is only available once OnEnter has run, so every handler here assumes OnEnter came
 * first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FENVAVEL.Logging;
using FENVAVEL.Inputs;

namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    /// <summary>
    /// Provides a base implementation of IState that raises warnings when a command is unhandeled.
    /// </summary>
    public abstract class StateBase : IState
    {
        protected readonly TraceQueue Log;

        private readonly List<Action> _onEnterWork;
        private readonly List<Action> _onExitWork;

        protected IContext Context { get; private set; }

        protected StateBase()
        {
            Log = new TraceQueue(this);
            _onEnterWork = new List<Action>();
            _onExitWork = new List<Action>();

            // The base constructor runs before the subclass constructor, so this rotation reset is
            // always first in the enter list. For example, VideoStreamingState later replaces it
            // from the video's own rotation.
            AddOnEnterWork(() =>Context.OnSetRotationAngle(new RotationAngle(0)));
        }

        protected void AddOnEnterWork(Action work)
        {
            _onEnterWork.Add(work);
        }

        protected void AddOnExitWork(Action work)
        {
            _onExitWork.Add(work);
        }

        protected void OnMediaDataAvaliable(MediaData data, bool resetRequested)
        {
            Context.OnMultimediaDataAvaliable(new MultimediaData(data, resetRequested));
        }

        /// <summary>
        /// Context must be assigned before the work runs, because the registered lambdas read it;
        /// on a first entry they would otherwise see null. OnExit leaves Context set.
        /// </summary>
        public void OnEnter(IContext context)
        {
            Context = context;
            DoAllWork(_onEnterWork);
        }

        public void OnExit()
        {
            DoAllWork(_onExitWork);
        }

        /// <summary>
        /// Runs in registration order; an exception from one action stops the rest.
        /// </summary>
        private static void DoAllWork(IEnumerable<Action> workList)
        {
            foreach (var work in workList)
            {
                work();
            }
        }

        /// <summary>
        /// Not virtual, so no state can change how mirroring, audio, volume, name, alive or
        /// disconnect are handled.
        /// </summary>
        public void OnMirroringStarting()
        {
            Context.MoveToState<MirroringState>();
        }

        public void OnAudioStart(AudioStartData audioStartData)
        {
            var audioPacket = new AudioPacket();

            audioPacket.SampleRate        = (int)audioStartData.SampleRate;
            audioPacket.NumChannels       = (int)audioStartData.Channels;
            audioPacket.BitsPerSample     = (int)audioStartData.Depth;
            audioPacket.Format            = AudioPacket.AudioFormat.Aac;
            audioPacket.ContainsNewSettings = true;

            OnMediaDataAvaliable(audioPacket, false);
        }

        public void OnAudioData(AudioData audioData)
        {
            var audioPacket = new AudioPacket();

            audioPacket.Media            = audioData.Data;
            // The timestamp is cast to long before multiplying, so milliseconds become
            // microseconds without int overflow, e.g. 1500 ms becomes 1,500,000.
            audioPacket.TimeStamp        = (long)audioData.TimestampMs * 1000;

            OnMediaDataAvaliable(audioPacket, false);
        }

        public void OnVolumeUpdated(Volume volume)
        {
            Context.OnSetVolume(volume);
        }

        public void OnPhotoStarting()
        {
            Context.MoveToState<PhotoSharingState>();
        }

        public void OnSetName(DeviceName deviceName)
        {
            Context.OnSetName(deviceName);
        }

        public void OnAlive()
        {
            Context.OnAlive();
        }

        public void OnDisconnected()
        {
            Context.MoveToState<DisconnectedState>();
        }

        /// <summary>
        /// Default for states that cannot show photos. PhotoSharingState overrides it, so it stays
        /// in place and decodes the photo.
        /// </summary>
        public virtual void OnShowPhoto(PhotoData photoData)
        {
            Context.MoveToStateAndReissueLastCommand<PhotoSharingState>();
        }

        public virtual void OnVideoStart(VideoStartData videoStartData)
        {
            Context.MoveToStateAndReissueLastCommand<VideoStreamingState>();
        }

        public virtual void OnMirroringCodec(CodecData codecData)
        {
            NotHandeled();
        }

        public virtual void OnMirroringData(MirrorData mirrorData)
        {
            NotHandeled();
        }

        public virtual void OnBlackFrame()
        {
            NotHandeled();
        }

        /// <summary>
        /// Fallback replies report zero position and duration; the query reply's last argument is
        /// the paused flag, as VideoStreamingState passes it.
        /// </summary>
        public virtual VideoScrubData OnVideoScrub()
        {
            NotHandeled();
            return new VideoScrubData(0, 0);
        }

        public virtual VideoQueryData OnVideoQuery()
        {
            NotHandeled();
            return new VideoQueryData(0, 0, true);
        }

        public virtual void OnVideoSeek(VideoSeekData videoSeekData)
        {
            NotHandeled();
        }

        public virtual void OnVideoRate(VideoRateData videoRateData)
        {
            NotHandeled();
        }

        /// <summary>
        /// Buffer and play-position notifications are ignored silently, without the warning.
        /// </summary>
        public virtual void OnBufferFull()
        {
         
        }

        public virtual void OnBufferNotFull()
        {
         
        }

        public virtual void OnPlayPositionUpdated(double playPositionInSeconds)
        {
        
        }

        /// <summary>
        /// CallerMemberName fills in the calling command's name for the log.
        /// </summary>
        private void NotHandeled([CallerMemberName] string callerName = null)
        {
            Log.Warn("Command ignored: {0}", callerName);
        }

        /// <summary>
        /// States compare equal by runtime type alone, so two instances of the same state class are
        /// equal; GetHashCode matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj != null
                && obj.GetType() == GetType();
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }
    }
}
