namespace Calrevel.Messaging.Rabbit
{
    /// <summary>
    /// A consumer that a model starts consuming a queue with.
    /// </summary>
    public interface IConsumer
    {
    }
}
