// STAND-IN: Microsoft.Owin.IOwinContext (package Microsoft.Owin): one request and its response.
namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }
    }
}
