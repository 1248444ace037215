/*
 * Returns a new point collection in which each stylus point's X and Y are multiplied by the given
 * factors.
 */
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace Calrevel.Quateza.Touch.Utilities
{
  public static class StrokeInterpolater
  {
    public static StylusPointCollection Interpolate(StylusPointCollection points, double scaleX, double scaleY)
    {
      ScaleTransform scale = new ScaleTransform(scaleX, scaleY);
      StylusPointCollection result = new StylusPointCollection();
      foreach (StylusPoint point in points)
      {
        var scaledPoint = scale.Transform(point.ToPoint());
        // Only X and Y are copied, so each new point gets the default pressure.
        result.Add(new StylusPoint(scaledPoint.X, scaledPoint.Y));
      }

      return result;
    }
  }
}
