namespace Calrevel.IO.PCIe
{
    /// <summary>
    /// Frame interrupt handler; count is the board's frame counter read when the interrupt came.
    /// </summary>
    public delegate void InterruptDelegate(uint count);
}
