namespace Calrevel.Net.Simplex.NetworkSender.SyncNetworkSender
{
    /// <summary>
    /// A sender whose calls block until done; run on a worker by ActiveObjectNetworkSender.
    /// </summary>
    public interface ISyncNetworkSender : INetworkSender
    {
    }
}
