/*
 * Serves the update page: it reports when no update exists, and otherwise writes the new version
 * and applies the update.
 */
using System.Threading.Tasks;
using ConejoCore;
using Microsoft.Owin;

namespace Calrevel.Quateza.Diagnostics.Web.Update
{
    class UpdateController : IController
    {
        private readonly ISoftwareUpdater _softwareUpdater;

        public UpdateController(ISoftwareUpdater softwareUpdater)
        {
            _softwareUpdater = softwareUpdater;
        }

        public Task Handle(IOwinContext request)
        {
            var result = _softwareUpdater.IsSoftwareUpdateAvailable();

            request.Response.ContentType = "text/html";

            if (!result.IsUpdateAvaliable)
                return request.Response.WriteAsync("No update found.");

            // The update runs on a background task; the response completes only after
            // UpdateSoftware returns, so the version line is written first.
            return Task.Factory.StartNew(() =>
                {
                    request.Response.Write(string.Format("Applying update: {0}", result.NewVersion));
                    _softwareUpdater.UpdateSoftware();
                });
        }
    }
}
