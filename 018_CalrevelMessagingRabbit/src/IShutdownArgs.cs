namespace Calrevel.Messaging.Rabbit
{
    /// <summary>
    /// Why a model shut down; ToString describes it.
    /// </summary>
    public interface IShutdownArgs
    {
    }
}
