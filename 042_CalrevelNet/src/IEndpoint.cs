namespace Calrevel.Net
{
    /// <summary>
    /// An address an acceptor listens on or a connector connects to.
    /// </summary>
    public interface IEndpoint
    {
    }
}
