/*
 * Razor template base that exposes the rendered view's model as a settable property.
 */
using RazorEngine.Templating;

namespace Calrevel.Quateza.Diagnostics.Web
{
    public class ViewTemplate<T> : TemplateBase<T>
    {
        public T Model { get; set; }
    }
}
