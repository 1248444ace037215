namespace ValreTro.Common
{
    /// <summary>
    /// Vertical placement of a title (TitlingConfiguration.VPosition), stored in one byte. No
    /// caller names a member; Top is the value a new configuration starts with, and a data
    /// contract member needs a named value to serialize.
    /// </summary>
    public enum TitleVPosition
    {
        Top,
    }
}
