/*
 * Integer rectangle made of a top-left X and Y plus Width and Height, all settable; a separate
 * type from System.Windows.Rect.
 */
namespace Calrevel.Quateza.Touch.ViewModels
{
    public struct Rect
    {
        public Rect(int x, int y, int width, int height)
            : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
