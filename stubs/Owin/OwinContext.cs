// STAND-IN: Microsoft.Owin.OwinContext (package Microsoft.Owin), here over one
// System.Net.HttpListenerContext: the path is the request URL's path, and the response body
// goes straight to the listener's output stream.
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public class OwinContext : IOwinContext
    {
        public OwinContext(HttpListenerContext context)
        {
            Request = new ListenerRequest(context.Request);
            Response = new ListenerResponse(context.Response);
        }

        public IOwinRequest Request { get; private set; }

        public IOwinResponse Response { get; private set; }

        private class ListenerRequest : IOwinRequest
        {
            private readonly HttpListenerRequest _request;

            public ListenerRequest(HttpListenerRequest request)
            {
                _request = request;
            }

            public PathString Path
            {
                get { return new PathString(_request.Url.AbsolutePath); }
            }
        }

        private class ListenerResponse : IOwinResponse, IHeaderDictionary
        {
            private readonly HttpListenerResponse _response;

            public ListenerResponse(HttpListenerResponse response)
            {
                _response = response;
            }

            public int StatusCode
            {
                get { return _response.StatusCode; }
                set { _response.StatusCode = value; }
            }

            public string ContentType
            {
                get { return _response.ContentType; }
                set { _response.ContentType = value; }
            }

            public IHeaderDictionary Headers
            {
                get { return this; }
            }

            string IHeaderDictionary.this[string key]
            {
                get { return _response.Headers[key]; }
                set { _response.Headers[key] = value; }
            }

            public void Redirect(string location)
            {
                _response.Redirect(location);
            }

            public void Write(string text)
            {
                Write(Encoding.UTF8.GetBytes(text));
            }

            public void Write(byte[] data)
            {
                _response.OutputStream.Write(data, 0, data.Length);
            }

            public Task WriteAsync(string text)
            {
                return WriteAsync(Encoding.UTF8.GetBytes(text));
            }

            public Task WriteAsync(byte[] data)
            {
                return _response.OutputStream.WriteAsync(data, 0, data.Length);
            }
        }
    }
}
