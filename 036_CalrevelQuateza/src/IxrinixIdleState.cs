namespace Calrevel.Quateza
{
    /// <summary>
    /// The states that IIxrinixIdleMonitor reports through IxrinixIdleStateChanged.
    /// </summary>
    public enum IxrinixIdleState
    {
        InUse,
        Waiting,
        Idle
    }
}
