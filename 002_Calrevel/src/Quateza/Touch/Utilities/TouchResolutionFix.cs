using System.Windows;

namespace Calrevel.Quateza.Touch.Utilities
{
    /// <summary>
    /// Made for each window App opens and kept as long as the application runs. What it corrects
    /// is not known from the code that uses it, so it only keeps its window and changes nothing.
    /// </summary>
    public class TouchResolutionFix
    {
        private readonly Window _window;

        public TouchResolutionFix(Window window)
        {
            _window = window;
        }
    }
}
