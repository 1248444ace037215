namespace Calrevel.IO.PCIe
{
    /// <summary>
    /// Interrupt handler for sources that carry no counter, such as a received back-channel packet.
    /// </summary>
    public delegate void InterruptDelegateNoArgs();
}
