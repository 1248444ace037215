using System;

namespace Calrevel.Drawing
{
    /// <summary>
    /// Interpolation curves for key-frame effects. t runs from 0 (at the first value) to 1 (at
    /// the second).
    /// </summary>
    public static class Transforms
    {
        /// <summary>
        /// Straight-line blend: a at t = 0, b at t = 1.
        /// </summary>
        public static float Linear(float t, float a, float b)
        {
            return a + (b - a) * t;
        }

        public static double Linear(float t, double a, double b)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Cubic Bezier curve through p0 (t = 0) and p3 (t = 1) with control points p1 and p2.
        /// </summary>
        public static float Bezier(float t, float p0, float p1, float p2, float p3)
        {
            float u = 1.0f - t;
            return u * u * u * p0 + 3.0f * u * u * t * p1 + 3.0f * u * t * t * p2 + t * t * t * p3;
        }

        /// <summary>
        /// From a to b with a trapezoid speed profile: the speed rises over the first easeOut part
        /// of the time, stays even, and falls over the last easeIn part; the parts are shrunk in
        /// proportion if together they exceed the whole. The position depends only on the fraction
        /// of the time passed, so the duration does not change the curve.
        /// </summary>
        public static float Velocity(float t, float easeOut, float easeIn, float a, float b, int duration)
        {
            double accelerate = Math.Max(0.0, easeOut);
            double decelerate = Math.Max(0.0, easeIn);
            if (accelerate + decelerate > 1.0)
            {
                double scale = 1.0 / (accelerate + decelerate);
                accelerate *= scale;
                decelerate *= scale;
            }

            double time = Math.Min(1.0, Math.Max(0.0, t));
            double topSpeed = 1.0 / (1.0 - (accelerate + decelerate) / 2.0);
            double distance;
            if (time < accelerate)
                distance = topSpeed * time * time / (2.0 * accelerate);
            else if (time <= 1.0 - decelerate)
                distance = topSpeed * (accelerate / 2.0 + (time - accelerate));
            else
                distance = 1.0 - topSpeed * (1.0 - time) * (1.0 - time) / (2.0 * decelerate);

            return (float)(a + (b - a) * distance);
        }

        /// <summary>
        /// Kochanek-Bartels spline from p1 (t = 0) to p2 (t = 1), with p0 before and p3 after
        /// shaping the tangents; tension, continuity and bias of 0 give a Catmull-Rom curve.
        /// </summary>
        public static float Hermite(float t, float tension, float continuity, float bias, float p0, float p1, float p2, float p3)
        {
            float outgoing = (1 - tension) * (1 + bias) * (1 + continuity) / 2 * (p1 - p0)
                           + (1 - tension) * (1 - bias) * (1 - continuity) / 2 * (p2 - p1);
            float incoming = (1 - tension) * (1 + bias) * (1 - continuity) / 2 * (p2 - p1)
                           + (1 - tension) * (1 - bias) * (1 + continuity) / 2 * (p3 - p2);

            float t2 = t * t;
            float t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * p1
                 + (t3 - 2 * t2 + t) * outgoing
                 + (-2 * t3 + 3 * t2) * p2
                 + (t3 - t2) * incoming;
        }
    }
}
