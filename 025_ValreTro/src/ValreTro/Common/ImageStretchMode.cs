namespace ValreTro.Common
{
    /// <summary>
    /// How a background image fills its area (PixelSpace.BackgroundStretch), stored in one byte.
    /// </summary>
    public enum ImageStretchMode
    {
        Fill,
    }
}
