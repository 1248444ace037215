using System.Collections.Generic;
using Microsoft.Owin;

namespace Calrevel.Quateza.Diagnostics.Web.Logs
{
    /// <summary>
    /// Shows every log file's text.
    /// </summary>
    internal class LogsController : ViewControllerBase<IDictionary<string, string>>
    {
        private readonly ILogSource _logSource;

        public LogsController(ILogSource logSource) : base("Calrevel.Quateza.Diagnostics.Web.Logs.Logs.cshtml")
        {
            _logSource = logSource;
        }

        protected override IDictionary<string, string> GetModel(IOwinContext request)
        {
            return _logSource.GetLogs();
        }
    }
}
