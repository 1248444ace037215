namespace Calrevel
{
    /// <summary>
    /// EDID status word the board reports per input and output (UbiStatusPacket). No caller names
    /// a member; the value is the raw register word.
    /// </summary>
    public enum EdidStatus
    {
    }
}
