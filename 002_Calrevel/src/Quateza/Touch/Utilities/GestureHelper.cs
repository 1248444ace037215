using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Calrevel.Quateza.Touch.Utilities
{
    public class GestureHelper
    {
        private int _lastTapTimestamp = 0;
        private Point _lastTapPosition;

        private Vector _maxFlickVelocity;
        private int _doubleTapMaxInterval = 250;
        private Size _doubleTapSize = new Size(50, 50);
        private double _horizontalFlickMinSpeed = 1.0;
        private double _verticalFlickMaxSpeed = 0.5;

        // physical screen size in inches
        // these are  calculated based on the max flicker speed in px we can do on the iPad
        // in iPad units (roughly 1024x768), which came out to 1041px and 304 px for horizontal and vertical
        // then the screen sizes were divided out for both the iPad and other tablets
        private const double FLICK_X_SCREEN_RATIO = 1041;
        private const double FLICK_Y_SCREEN_RATIO = 304;

        public GestureHelper (Size physicalSize)
        {
            // Thresholds scale inversely with physical size, e.g. 10 inches wide gives 1041/10 =
            // 104.1 and 7.5 inches high gives 304/7.5 ≈ 40.5. A zero width yields infinity, and
            // then no horizontal flick can ever pass.
            _horizontalFlickMinSpeed = FLICK_X_SCREEN_RATIO / physicalSize.Width;
            _verticalFlickMaxSpeed = FLICK_Y_SCREEN_RATIO / physicalSize.Height;
        }

        public void StartFlick()
        {
            // Call this at the start of each manipulation, or the peak from the previous gesture
            // is carried over.
            _maxFlickVelocity = new Vector();
        }

        public void FlickDelta (ManipulationDeltaEventArgs e)
        {
            // Keeps the whole vector of the fastest sample, so X and Y are both judged from that
            // one sample.
            if (_maxFlickVelocity.Length < e.Velocities.LinearVelocity.Length)
            {
                _maxFlickVelocity = e.Velocities.LinearVelocity;
            }
        }

        public bool CheckForLeftFlick (object sender)
        {
            bool flickLeftDetected = false;
            if (_maxFlickVelocity.X < (_horizontalFlickMinSpeed * -1) &&      // x must be below the left minimum
                Math.Abs(_maxFlickVelocity.Y) < _verticalFlickMaxSpeed) // y must be below the max
            {
                flickLeftDetected = true;
            }

            return flickLeftDetected;
        }

        public bool CheckForRightFlick (object sender)
        {
            bool flickRightDetected = false;
            if (_maxFlickVelocity.X >_horizontalFlickMinSpeed &&     // x must be above the right minimum
                Math.Abs(_maxFlickVelocity.Y) < _verticalFlickMaxSpeed) // y must be below the max
            {
                flickRightDetected = true;
            }

            return flickRightDetected;
        }

        /// <summary>
        /// Checks for a double tap
        /// </summary>
        public bool CheckForDoubleTap (IInputElement element, TouchEventArgs e)
        {
            bool doubleTapDetected = false;
            int timeDiff = Math.Abs(e.Timestamp - _lastTapTimestamp);
            System.Windows.Point curPoint = e.GetTouchPoint(element).Position;
            // Inflating an empty rect by 50 gives a 100x100 box centred on this tap, so the
            // previous tap must lie within 50 units on each axis.
            Rect doubleTapRect = new Rect(curPoint, new Size(0, 0));
            doubleTapRect.Inflate(_doubleTapSize);
            // 250 is the maximum gap in timestamp units between the two taps.
            if (timeDiff < _doubleTapMaxInterval &&
                doubleTapRect.Contains(_lastTapPosition))
            {
                doubleTapDetected = true;
            }
            else
            {
                doubleTapDetected = false;
            }

            // store the data for this tap for the next time
            _lastTapPosition = curPoint;
            // Stored even after a match, so a quick third tap also pairs with the second.
            _lastTapTimestamp = e.Timestamp;

            return doubleTapDetected;
        }
    }
}
