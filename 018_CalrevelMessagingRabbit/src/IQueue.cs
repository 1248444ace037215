/*
 * Handle for a declared queue, identified only by its name.
 */
namespace Calrevel.Messaging.Rabbit
{
    public interface IQueue
    {
        string Name { get; }
    }
}
