/*
 * Base of every fanout message; each type returns a fixed name, e.g. "CurrentStatus".
 */
namespace Calrevel.Messaging.Fanout
{
    public interface IFanoutMessage
    {
        string GetName();
    }
}
