/*
 * Contract for turning a CurrentStatus into a string and back.
 */
namespace Calrevel.Messaging.DiagnosticExchange
{
    public interface ICurrentStatusSerializer
    {
        string Serialize(CurrentStatus currentStatus);
        CurrentStatus Deserialize(string serializedCurrentStatus);
    }
}
