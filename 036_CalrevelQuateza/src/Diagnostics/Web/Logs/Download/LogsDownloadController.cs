using System.Threading.Tasks;
using Microsoft.Owin;

namespace Calrevel.Quateza.Diagnostics.Web.Logs.Download
{
    /// <summary>
    /// Sends the logs and the log data as one zip file named after the unit.
    /// </summary>
    internal class LogsDownloadController : IController
    {
        private readonly IZipBuilder _zipBuilder;
        private readonly ILogSource _logSource;
        private readonly ILogDataSource _logDataSource;
        private readonly string _name;

        public LogsDownloadController(IZipBuilder zipBuilder, ILogSource logSource, ILogDataSource logDataSource, string name)
        {
            _zipBuilder = zipBuilder;
            _logSource = logSource;
            _logDataSource = logDataSource;
            _name = name;
        }

        public Task Handle(IOwinContext request)
        {
            var zip = _zipBuilder.CreateZip();
            foreach (var log in _logSource.GetLogs())
                zip.Add(log.Key, System.Text.Encoding.UTF8.GetBytes(log.Value));
            foreach (var logData in _logDataSource.GetLogData())
                zip.Add(logData.Key, logData.Value);

            request.Response.ContentType = "application/zip";
            request.Response.Headers["Content-Disposition"] = string.Format("attachment; filename=\"{0}_logs.zip\"", _name);
            return request.Response.WriteAsync(zip.Finish());
        }
    }
}
