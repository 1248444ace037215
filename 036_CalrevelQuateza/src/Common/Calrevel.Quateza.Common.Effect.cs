/*
 * Computes one interpolated keyframe of an effect and applies it to a layer. From the current key
 * it takes the previous, next and next-next frames, turns curPos into a progress value t, and
 * reshapes t by the effect's SpeedType. Position, width, crop and aspect ratio are then
 * interpolated by MotionType: Hermite spline, velocity or linear. Border colour, thickness, pan
 * and zoom are interpolated linearly in every case. The result is passed to layer.ApplyKeyFrame.
 */
using System;
using System.Drawing;
using System.Linq;
using ValreTro.Common;

namespace Calrevel.Quateza.Common
{
    public class Transforms
    {
        public static void Transform(ValreTro.Common.Effect e, QuatezaLayer layer, int curKey, int curPos)
        {
            if (curKey > e.KeyFrames.Count)
                return;

            // Neighbour indices come from the effect's PrevFrame, NextFrame and NextNextFrame, so
            // what happens at either end of the list is decided there.
            var prev = (KeyFrame)e.KeyFrames[e.PrevFrame(curKey)];
            var cur = (KeyFrame)e.KeyFrames[curKey];
            var next = (KeyFrame)e.KeyFrames[e.NextFrame(curKey)];
            var nextnext = (KeyFrame)e.KeyFrames[e.NextNextFrame(curKey)];

            // Progress through the current frame: with Duration 50 and curPos 25, t = 1.0/50*25 =
            // 0.5. The division is in float, so a zero Duration gives a non-finite t rather than
            // throwing.
            float t = 1.0f/cur.Duration*curPos;
            // Tension, continuity and bias for the Hermite spline are blended between the current
            // and next frames using t before the speed reshaping below.
            float s = Drawing.Transforms.Linear(t, cur.Tension, next.Tension);
            float c = Drawing.Transforms.Linear(t, cur.Cont, next.Cont);
            float b = Drawing.Transforms.Linear(t, cur.Bias, next.Bias);

            // SpeedType remaps t: Exponential and SplineHermite use Bezier with cur.EaseOut and
            // next.EaseIn, Linear runs t through Linear over 0–1, and Velocity uses the frame's
            // Duration. Any other type leaves t unchanged.
            if (e.SpeedType == ValreTro.Calculation.CalcType.Exponential || e.SpeedType == ValreTro.Calculation.CalcType.SplineHermite)
                t = Drawing.Transforms.Bezier(t, 0.0f, cur.EaseOut, next.EaseIn, 1.0f);
            else if (e.SpeedType == ValreTro.Calculation.CalcType.Linear)
                t = Drawing.Transforms.Linear(t, 0.0f, 1.0f);
            else if (e.SpeedType == ValreTro.Calculation.CalcType.Velocity)
                t = Drawing.Transforms.Velocity(t, cur.EaseOut, next.EaseIn, 0.0f, 1.0f, cur.Duration);

            // Starts from a KeyFrame built from cur, so fields not set below keep whatever that
            // constructor gives them.
            KeyFrame frame = new KeyFrame(cur);

            // An AspectRatioOverride of 0 means no override, and the layer's own ratio is used in
            // its place, so 0 never enters the interpolation.
            var prevAspectRatio = prev.AspectRatioOverride == 0 ? layer.AspectRatio : prev.AspectRatioOverride;
            var currentAspectRatio = cur.AspectRatioOverride == 0 ? layer.AspectRatio : cur.AspectRatioOverride;
            var nextAspectRatio = next.AspectRatioOverride == 0 ? layer.AspectRatio : next.AspectRatioOverride;
            var nextNextAspectRatio = nextnext.AspectRatioOverride == 0 ? layer.AspectRatio : nextnext.AspectRatioOverride;

            // Only the Hermite branch uses all four frames; the velocity and linear branches use
            // cur and next only.
            if (e.MotionType == ValreTro.Calculation.CalcType.SplineHermite)
            {
                frame.HPosition = Drawing.Transforms.Hermite(t, s, c, b, (float)prev.HPosition, (float)cur.HPosition, (float)next.HPosition, (float)nextnext.HPosition);
                frame.VPosition = Drawing.Transforms.Hermite(t, s, c, b, (float)prev.VPosition, (float)cur.VPosition, (float)next.VPosition, (float)nextnext.VPosition);
                frame.Width = Drawing.Transforms.Hermite(t, s, c, b, (float)prev.Width, (float)cur.Width, (float)next.Width, (float)nextnext.Width);
                frame.CropTop = Drawing.Transforms.Hermite(t, s, c, b, (float)prev.CropTop, (float)cur.CropTop, (float)next.CropTop, (float)nextnext.CropTop);
                frame.CropLeft = Drawing.Transforms.Hermite(t, s, c, b, (float)prev.CropLeft, (float)cur.CropLeft, (float)next.CropLeft, (float)nextnext.CropLeft);
                frame.CropBottom = Drawing.Transforms.Hermite(t, s, c, b, (float)prev.CropBottom, (float)cur.CropBottom, (float)next.CropBottom, (float)nextnext.CropBottom);
                frame.CropRight = Drawing.Transforms.Hermite(t, s, c, b, (float)prev.CropRight, (float)cur.CropRight, (float)next.CropRight, (float)nextnext.CropRight);
                frame.AspectRatioOverride = Drawing.Transforms.Hermite(t, s, c, b, prevAspectRatio, currentAspectRatio, nextAspectRatio, nextNextAspectRatio);
            }
            else if (e.MotionType == ValreTro.Calculation.CalcType.Velocity)
            {
                // In the velocity branch only position and width use Velocity; crop and aspect
                // ratio stay linear.
                frame.HPosition = Drawing.Transforms.Velocity(t, cur.EaseOut, next.EaseIn, (float)cur.HPosition, (float)next.HPosition, cur.Duration);
                frame.VPosition = Drawing.Transforms.Velocity(t, cur.EaseOut, next.EaseIn, (float)cur.VPosition, (float)next.VPosition, cur.Duration);
                frame.Width = Drawing.Transforms.Velocity(t, cur.EaseOut, next.EaseIn, (float)cur.Width, (float)next.Width, cur.Duration);
                frame.CropTop = Drawing.Transforms.Linear(t, (float)cur.CropTop, (float)next.CropTop);
                frame.CropLeft = Drawing.Transforms.Linear(t, (float)cur.CropLeft, (float)next.CropLeft);
                frame.CropBottom = Drawing.Transforms.Linear(t, (float)cur.CropBottom, (float)next.CropBottom);
                frame.CropRight = Drawing.Transforms.Linear(t, (float)cur.CropRight, (float)next.CropRight);
                frame.AspectRatioOverride = Drawing.Transforms.Linear(t, currentAspectRatio, nextAspectRatio);
            }
            else
            {
                frame.HPosition = Drawing.Transforms.Linear(t, (float)cur.HPosition, (float)next.HPosition);
                frame.VPosition = Drawing.Transforms.Linear(t, (float)cur.VPosition, (float)next.VPosition);
                frame.Width = Drawing.Transforms.Linear(t, (float)cur.Width, (float)next.Width);
                frame.CropTop = Drawing.Transforms.Linear(t, (float)cur.CropTop, (float)next.CropTop);
                frame.CropLeft = Drawing.Transforms.Linear(t, (float)cur.CropLeft, (float)next.CropLeft);
                frame.CropBottom = Drawing.Transforms.Linear(t, (float)cur.CropBottom, (float)next.CropBottom);
                frame.CropRight = Drawing.Transforms.Linear(t, (float)cur.CropRight, (float)next.CropRight);
                frame.AspectRatioOverride = Drawing.Transforms.Linear(t, currentAspectRatio, nextAspectRatio);
            }

            // Each colour channel is interpolated separately, and the cast to byte drops any
            // fractional part.
            byte r = (byte)Drawing.Transforms.Linear(t, cur.BorderColor.R, next.BorderColor.R);
            byte g = (byte)Drawing.Transforms.Linear(t, cur.BorderColor.G, next.BorderColor.G);
            byte blue = (byte)Drawing.Transforms.Linear(t, cur.BorderColor.B, next.BorderColor.B);
            frame.BorderColor = System.Windows.Media.Color.FromRgb(r, g, blue);

            // Thickness and pan are truncated to int, while zoom keeps its fractional value.
            frame.BorderThickness = (int)Drawing.Transforms.Linear(t, cur.BorderThickness, next.BorderThickness);

            frame.PanHorizontal = (int) Drawing.Transforms.Linear(t, cur.PanHorizontal, next.PanHorizontal);
            frame.PanVertical = (int) Drawing.Transforms.Linear(t, cur.PanVertical, next.PanVertical);
            frame.Zoom = Drawing.Transforms.Linear(t, cur.Zoom, next.Zoom);

            layer.ApplyKeyFrame(frame);
        }
    }
}
