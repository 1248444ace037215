namespace Calrevel.Common
{
    /// <summary>
    /// Colour space of an input or output signal. No caller names a member; RGB is the value a new
    /// config starts with, and a data contract member needs a named value to serialize.
    /// </summary>
    public enum ColorSpace
    {
        RGB,
    }
}
