using System.Drawing;

namespace Calrevel.Quateza.Composition {
    // A composition divides the frame into regions, each region is called a window.
    // WindowCount - the count of windows
    // Windows - the initial window data.
    // CutOutRects - cutouts/holes embedded in a window.
    //
    public struct LayoutData {

		/// <summary>
		/// Nothing here ties WindowCount to Windows.Length, so set both together.
		/// </summary>
		public int WindowCount;

		/// <summary>
		/// Default-constructed values leave both arrays null; struct copies share the same arrays.
		/// </summary>
		public WindowData[] Windows { get; set; }

		public Rectangle[] CutOutRects { get; set; }
	}
}
