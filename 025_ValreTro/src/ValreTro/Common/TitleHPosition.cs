namespace ValreTro.Common
{
    /// <summary>
    /// Horizontal placement of a title (TitlingConfiguration.HPosition), stored in one byte. No
    /// caller names a member; Left is the value a new configuration starts with, and a data
    /// contract member needs a named value to serialize.
    /// </summary>
    public enum TitleHPosition
    {
        Left,
    }
}
