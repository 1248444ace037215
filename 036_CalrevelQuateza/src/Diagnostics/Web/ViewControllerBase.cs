/*
 * Base for HTML pages rendered with RazorEngine from a template embedded in the assembly.
 * Subclasses supply the model through GetModel. Handle loads the template once, then renders it
 * with that model on every request.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Owin;
using RazorEngine;

namespace Calrevel.Quateza.Diagnostics.Web
{
    internal abstract class ViewControllerBase<T> : IController
    {
        private readonly string _fullViewName;
        private string _template;

        protected ViewControllerBase(string fullViewName)
        {
            _fullViewName = fullViewName;
        }

        protected abstract T GetModel(IOwinContext request);

        public Task Handle(IOwinContext request)
        {
            LoadTemplate();
            request.Response.ContentType = "text/html";
            // The resource name also serves as the template's cache name for Razor.Parse.
            return request.Response.WriteAsync(Razor.Parse(_template, GetModel(request), _fullViewName));
        }

        private void LoadTemplate()
        {
            // The template is cached after the first successful load.
            if (_template != null) return;

            using (var manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(_fullViewName))
            {
                using (var streamReader = new StreamReader(manifestResourceStream))
                {
                    _template = streamReader.ReadToEnd();
                }
            }
        }
    }
}
