namespace Jungo.alteraboard_lib
{
    /// <summary>
    /// Register descriptions of an ALTERABOARD device. The device class addresses its registers
    /// through its own constants, so nothing reads a member of this class.
    /// </summary>
    public class ALTERABOARD_Regs
    {
    }
}
