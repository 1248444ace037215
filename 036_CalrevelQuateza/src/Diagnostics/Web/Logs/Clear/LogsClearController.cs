using System.Threading.Tasks;
using Microsoft.Owin;

namespace Calrevel.Quateza.Diagnostics.Web.Logs.Clear
{
    /// <summary>
    /// Clears the logs and the log data, then sends the browser back to the given page.
    /// </summary>
    internal class LogsClearController : IController
    {
        private readonly ILogSource _logSource;
        private readonly ILogDataSource _logDataSource;
        private readonly string _redirectTo;

        public LogsClearController(ILogSource logSource, ILogDataSource logDataSource, string redirectTo)
        {
            _logSource = logSource;
            _logDataSource = logDataSource;
            _redirectTo = redirectTo;
        }

        public Task Handle(IOwinContext request)
        {
            _logSource.ClearLogs();
            _logDataSource.ClearLogData();
            request.Response.Redirect(_redirectTo);
            return Task.FromResult(0);
        }
    }
}
