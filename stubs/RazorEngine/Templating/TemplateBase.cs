// STAND-IN: RazorEngine.Templating.TemplateBase<T> (package RazorEngine), the base a page template
// names in its @inherits line. Razor.Parse here renders the template text itself, so the base
// carries nothing.
namespace RazorEngine.Templating
{
    public abstract class TemplateBase<T>
    {
    }
}
