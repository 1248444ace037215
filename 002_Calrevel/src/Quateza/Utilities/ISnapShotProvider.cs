namespace Calrevel.Quateza.Utilities
{
    /// <summary>
    /// Captures what the whiteboard shows: with the background, the screen under the window;
    /// without it, only the ink. Null when nothing was captured.
    /// </summary>
    public interface ISnapShotProvider
    {
        System.Drawing.Bitmap GetSnapShot(bool includeBackground);
    }
}
