// STAND-IN: Microsoft.Owin.PathString (package Microsoft.Owin): the request path, e.g. "/logs".
namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Value;
        }
    }
}
