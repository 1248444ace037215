/*
 * A two-value outcome that IConnector.Connect's callback receives along with the connection.
 */
namespace Calrevel.Net
{
    public enum ConnectionResult
    {
        Successful,
        Error
    }
}
