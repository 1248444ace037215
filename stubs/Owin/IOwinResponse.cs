// STAND-IN: Microsoft.Owin.IOwinResponse (package Microsoft.Owin), the members the server calls.
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        int StatusCode { get; set; }

        string ContentType { get; set; }

        IHeaderDictionary Headers { get; }

        void Redirect(string location);

        void Write(string text);

        void Write(byte[] data);

        Task WriteAsync(string text);

        Task WriteAsync(byte[] data);
    }
}
