// STAND-IN: Microsoft.Owin.IOwinRequest (package Microsoft.Owin), the members the server reads.
namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        PathString Path { get; }
    }
}
