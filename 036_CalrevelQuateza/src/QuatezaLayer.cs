/*
 * Holds one layer's placement on screen as a KeyFrame and animates it between keyframes. Callers
 * set the input, pixel space and keyframe, or start an effect with MorphToKeyFrame, AnimateTo,
 * AnimateToFromOffScreen or AnimateOff. The periodic VerticalIntervalHandler then moves the
 * running effect forward one step per call through Transforms.Transform, and calls writeKeyFrame
 * for subclasses whenever the keyframe has changed. The callers and the tick share the effect
 * state under effectLock. When a non-looping effect ends, its final keyframe is applied and
 * EffectCompleted is raised on a pool task, but only after Startup has been called.
 */
using FENVAVEL.Inputs;
using FENVAVEL.Inputs.NetworkProjector.Ixrinix;
using FENVAVEL.Logging;
using Calrevel.Quateza.Common;
using ValreTro.Common;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Calrevel.Quateza.Inputs.Video;
using System.Diagnostics;

namespace Calrevel.Quateza
{
    public class QuatezaLayer
    {
        private readonly int id = 0;
        private IInput input = null;
        private PixelSpace ps = null;
        /// <summary>
        /// Current placement used by GetAbsoluteRectangle; ApplyKeyFrame swaps in a new instance.
        /// </summary>
        private KeyFrame kf = new KeyFrame();
        /// <summary>
        /// Guards curEffect, effectRunning, effectPosition and effectKeyFrame, which are changed
        /// both by the public effect methods and by the per-tick processEffect.
        /// </summary>
        private readonly object effectLock = new object();

        #region event

        public event EventHandler EffectCompleted;

        #endregion


        #region property

        public int LayerID
        {
            get { return id; }
        }

        public float AspectRatio
        {
            get { return input == null ? 1.77f : input.AspectRatio(); }
        }

        public IInput Input
        {
            get { return input; }
        }

        private PixelSpace PixelSpace
        {
            get { return ps; }
        }

        bool isVisible = true;
        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }

        private Quateza.Common.Effect curEffect = null;
        private Quateza.Common.Effect Effect
        {
            get { return curEffect; }
        }


        public bool EffectRunning
        {
            get { return this.effectRunning; }
        }

        public KeyFrame KeyFrame
        {
            get { return kf; }
        }

        /// <summary>
        /// Set when the keyframe or pixel space changes; VerticalIntervalHandler consumes it and
        /// calls writeKeyFrame once per change.
        /// </summary>
        private bool frameNeedsUpdate = false;
   
        private bool touched; 
        public bool Touched
        {
            get {return touched;}
            set { touched = value; }
        }

        /// <summary>
        /// Only gates EffectCompleted: raiseEffectCompletedAsync does nothing until Startup has set
        /// this flag.
        /// </summary>
        private bool running = false;
        
       
        private bool effectRunning = false;
        /// <summary>
        /// Tick counter within the current keyframe, compared with that keyframe's Duration.
        /// </summary>
        private int effectPosition = 0;
        private int effectKeyFrame = 0;




        #endregion
        public float bufferingAmount = 0;

        public QuatezaLayer (int id)
        {
            TraceQueue.TraceOld("Constructing Calculator Layer.", TracingLevel.DEBUG);
            this.id = id;
        }

        #region Start / Stop 

        public void Startup()
        {
            Shutdown();
            running = true;
            TraceQueue.TraceOld("Starting Layer " + this.id + " Input Channel Threads", TracingLevel.DEBUG);
        }

        private void Shutdown()
        {
            running = false;
        }

        #endregion

        #region public effect functions

        public void MorphToKeyFrame(KeyFrame kf, int dur)
        {
            lock (effectLock)
            {
                // A morph that is already heading to an equal target is left running, so repeated
                // calls with the same keyframe do not restart it.
                if (effectRunning && curEffect != null &&
                    curEffect.KeyFrames != null &&
                    curEffect.KeyFrames.Count > 1 &&
                    ((curEffect.KeyFrames[1] as KeyFrame) != null && (curEffect.KeyFrames[1] as KeyFrame).Equals(kf)))
                    return;

                ResetEffect();

                curEffect = new Quateza.Common.Effect(25000);
                // The morph starts from the layer's current keyframe and ends at the target. Only
                // keyframe 0's Duration matters, because processEffect stops as soon as it reaches
                // the last keyframe.
                curEffect.KeyFrames.Add(this.GetKeyFrame());
                curEffect.KeyFrames.Add(new KeyFrame(kf));
                (curEffect.KeyFrames[0] as KeyFrame).Duration = dur;
                (curEffect.KeyFrames[0] as KeyFrame).EaseOut = 0.1f;
                (curEffect.KeyFrames[1] as KeyFrame).EaseIn = 0.9f;

                curEffect.Name = "Morph";
                curEffect.SpeedType = ValreTro.Calculation.CalcType.LINEAR;
                curEffect.MotionType = ValreTro.Calculation.CalcType.NONE;
                
                effectRunning = true;
            }
        }

        private void RunEffect(Quateza.Common.Effect effect)
        {
            lock (effectLock)
            {
                ResetEffect();

                curEffect = effect;
                if (curEffect != null)
                {
                    effectRunning = true;
                }
            }
        }

        public void ResetEffect()
        {
            lock (effectLock)
            {
                effectRunning = false;
                curEffect = null;
                effectPosition = 0;
                effectKeyFrame = 0;
            }
        }

        #endregion

        #region Methods
        public virtual void ApplyPixelSpace(PixelSpace ps)
        {
            if (ps == null)
                return;

            // A null pixel space is ignored and the previous one is kept; only a different
            // instance marks the frame for update.
            bool different = (this.ps != ps);
            this.ps = ps;
            if (different)
            {
                frameNeedsUpdate = true;
            }
        }

        public virtual void ApplyInput(IInput input)
        {
            
            this.input = input;
        }

        /// <summary>
        /// Example: a 1920x1080 pixel space with Width 0.5 and aspect 2.0 gives a 960x480 layer.
        /// With HPosition and VPosition 0 its centre is at (960, 540), so the result is (480, 300,
        /// 960, 480). Adding CropLeft 0.1 removes 96 pixels, giving x 576 and width 864. Without an
        /// input, pixel space or keyframe the rectangle is empty.
        /// </summary>
        public Rectangle GetAbsoluteRectangle()
        {
            if (input != null && PixelSpace != null && kf != null)
            {
                double hRef = ps.Size.Width / 2d;
                double hRef2 = hRef;
                double vRef = ps.Size.Height / 2d;
                double vRef2 = vRef;


                float layerWidth = (float)(kf.Width * ps.Size.Width);
                // A non-zero AspectRatioOverride takes precedence over the input's own ratio.
                float aspect = (kf.AspectRatioOverride != 0) ? kf.AspectRatioOverride : ((input == null) ? 1.0f : input.AspectRatio());
                float layerHeight = layerWidth / aspect;

                float cropTop = (float)(kf.CropTop * layerHeight);
                float cropLeft = (float)(kf.CropLeft * layerWidth);
                float cropBottom = (float)(kf.CropBottom * layerHeight);
                float cropRight = (float)(kf.CropRight * layerWidth);

                

                // Positions are measured from the centre in half-screen units: -1 puts the layer's
                // centre on the left or top edge, and 1 puts it on the right or bottom edge.
                double center_h = hRef2 + kf.HPosition * hRef;
                double center_v = vRef2 + kf.VPosition * vRef;

                float w = layerWidth - cropLeft - cropRight;
                // Crops larger than the layer clamp the size to zero instead of letting it go
                // negative.
                if (w < 0)
                    w = 0;

                float h = layerHeight - cropTop - cropBottom;
                if (h < 0)
                    h = 0;


                int x = (int)Math.Round(center_h - layerWidth / 2f + cropLeft);
                int y = (int)Math.Round(center_v - layerHeight / 2f + cropTop);



                return new Rectangle(x, y, (int)Math.Round(w), (int)Math.Round(h));

            }
            return new Rectangle(0, 0, 0, 0);
        }

        public void ApplyKeyFrame(KeyFrame keyFrame)
        {
            if (keyFrame == null)
                return;

            this.kf = new KeyFrame(keyFrame);
            frameNeedsUpdate = true;
        }

        public void AnimateTo(KeyFrame keyFrame, int duration)
        {
            Quateza.Common.Effect effect = new Quateza.Common.Effect();
            effect.KeyFrames.Add(new KeyFrame(this.kf) { Duration = duration });
            effect.KeyFrames.Add(new KeyFrame(keyFrame) { Duration = duration});
            
            
            RunEffect(effect);

        }

        public void AnimateToFromOffScreen(KeyFrame keyFrame, int duration)
        {
            // The target is first applied with zero width, so the effect below starts from a
            // zero-width layer and grows to the target.
            ApplyKeyFrame(new KeyFrame(keyFrame) { Width = 0.0 });

            Quateza.Common.Effect effect = new Quateza.Common.Effect();
            effect.KeyFrames.Add(new KeyFrame(this.kf) { Duration = duration });
            effect.KeyFrames.Add(new KeyFrame(keyFrame) { Duration = duration });

            


            RunEffect(effect);
            
        }

        public void AnimateOff(int duration)
        {
            string inputName;
            if (input != null)
                inputName = input.GetType() + " (" + input.Name + ") = " + input.ID;
            else
                inputName = "NoInput";

            TraceQueue.TraceOld("Removing Layer w/input " + inputName, TracingLevel.DEBUG);

            Quateza.Common.Effect effect = new Quateza.Common.Effect();
            effect.KeyFrames.Add(new KeyFrame(kf) { Duration = duration });
            effect.KeyFrames.Add(new KeyFrame(kf) { Width = 0.0, Duration = duration });

            
            RunEffect(effect);
           
        }

        /// <summary>
        /// Returns a new KeyFrame built from the current one, not the field itself.
        /// </summary>
        public KeyFrame GetKeyFrame()
        {
            return new KeyFrame(this.kf);
        }

        public override string ToString()
        {
            string inputName;
            if (input != null)
                inputName = input.GetType() + " (" + input.Name + ") = " + input.ID;
            else
                inputName = "NoInput";
            return string.Format("layer #{0} => {1}) ", LayerID, inputName);
        }

        /// <summary>
        /// Per-tick entry point. The effect step runs first, so a keyframe it applies is written
        /// within the same call. Touched is set here and is never cleared by this class.
        /// </summary>
        public virtual void VerticalIntervalHandler()
        {
            processEffect();
            if (frameNeedsUpdate)
            {
                touched = true;
                frameNeedsUpdate = false;
                writeKeyFrame();
            }
        }

        protected virtual void writeKeyFrame()
        {
        }

        private void raiseEffectCompletedAsync()
        {
            // async is for effects that complete on the original thread,
            // otherwise we have a deadlock if code in response to that event, asks the input to stop
            if (!running)
                return;
            // Exchanging the field with null detaches every handler, so each subscription is
            // notified at most once and must be renewed for the next effect. Exceptions thrown by
            // handlers are logged and swallowed.
            EventHandler handler = Interlocked.Exchange(ref this.EffectCompleted, null);
            Task.Run(() =>
            {
                try
                {
                    if (handler != null)
                        handler(this, new EventArgs());
                }
                catch
                {
                    TraceQueue.TraceOld("Exception in Effect Completed Thread", TracingLevel.MAJOR);
                }
            });
        }

        private void processEffect()
        {
            if (effectRunning)
            {
                lock (this.effectLock)
                {
                    // A missing effect, or an index past the end, ends the effect without raising
                    // the completion event.
                    if ((curEffect == null) || (effectKeyFrame >= curEffect.KeyFrames.Count))
                    {
                        ResetEffect();
                        return;
                    }
                    // Holdoff delays the start: each tick uses up one unit before any keyframe is
                    // processed.
                    if (curEffect.Holdoff > 0)
                    {
                        curEffect.Holdoff--;
                        return;
                    }

                    KeyFrame kf = (KeyFrame)curEffect.KeyFrames[effectKeyFrame];
                    if (kf == null)
                    {
                        return;
                    }


                    Transforms.Transform(curEffect, this, effectKeyFrame, effectPosition);
                    
                    // Example: keyframe 0 with Duration 3 is transformed at positions 0, 1, 2 and
                    // 3. On the position-3 tick the index moves to 1 and the position restarts at
                    // 1, so later keyframes skip position 0.
                    if (effectPosition >= kf.Duration)
                    {
                        effectKeyFrame++;
                        effectPosition = 1;

                        // A looping effect wraps from past the last keyframe back to keyframe 0
                        // and never reaches the completion branch.
                        if (effectKeyFrame == curEffect.KeyFrames.Count && curEffect.IsLoop)
                        {
                            effectPosition = 1;
                            effectKeyFrame = 0;
                        }

                        // A non-looping effect ends as soon as it arrives at the last keyframe, so
                        // that keyframe's Duration is never used. Its values are applied directly
                        // through ApplyKeyFrame, which also marks the frame for update.
                        if (effectKeyFrame == curEffect.KeyFrames.Count - 1 && !curEffect.IsLoop )
                        {
                            ApplyKeyFrame(Effect.KeyFrames[effectKeyFrame] as KeyFrame);
                            effectRunning = false;
                            effectPosition = 0;
                            effectKeyFrame = 0;
                            curEffect = null;
                            raiseEffectCompletedAsync();

                        }
                    }
                    else
                    {
                        effectPosition++;
                    }
                }
            }
        }
        #endregion
    }
}
