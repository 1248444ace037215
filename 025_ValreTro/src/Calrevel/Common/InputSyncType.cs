namespace Calrevel.Common
{
    /// <summary>
    /// Sync type of an input signal (InputConfigBase.SyncType). No caller names a member.
    /// </summary>
    public enum InputSyncType
    {
    }
}
