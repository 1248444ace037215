// STAND-IN: Microsoft.Owin.IHeaderDictionary (package Microsoft.Owin): response headers by name.
namespace Microsoft.Owin
{
    public interface IHeaderDictionary
    {
        string this[string key] { get; set; }
    }
}
