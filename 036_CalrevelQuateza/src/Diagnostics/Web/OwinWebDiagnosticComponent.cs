/*
 * Hosts the diagnostics web site on a self-hosted OWIN server. Start first opens the configured
 * port in the firewall, then builds a Router and registers one controller per exact path: EDID,
 * log view, log clear, log download, live stats, stats as XML and software update. It then starts
 * the server with router.Configuration as its pipeline setup. The returned IDisposable is kept in
 * _webapp, and Stop disposes it to shut the server down.
 */
using System;
using FENVAVEL.Logging;
using ConejoCore;
using Microsoft.Owin.Hosting;
using Owin;
using Calrevel.Quateza.Diagnostics.Web.Edid;
using Calrevel.Quateza.Diagnostics.Web.Logs;
using Calrevel.Quateza.Diagnostics.Web.Logs.Clear;
using Calrevel.Quateza.Diagnostics.Web.Logs.Download;
using Calrevel.Quateza.Diagnostics.Web.Stats;
using Calrevel.Quateza.Diagnostics.Web.Stats.Xml;
using Calrevel.Quateza.Diagnostics.Web.Update;
using Calrevel.IO.PCIe;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Sys;

namespace Calrevel.Quateza.Diagnostics.Web
{
    internal class OwinWebDiagnosticComponent : IComponent
    {
        private readonly string _name;
        private readonly int _port;
        private readonly IFirewallManager _firewallManager;
        private readonly ICurrentStatusBuilder _currentStatusBuilder;
        private readonly ICurrentStatusSerializer _currentStatusSerializer;
        private readonly IZipBuilder _zipBuilder;
        private readonly ILogSource _logSource;
        private readonly ILogDataSource _logDataSource;
        private readonly ISoftwareUpdater _softwareUpdater;
        private readonly UbiPCIInterface _ubiPciInterface;
        /// <summary>
        /// Set only by Start and cleared by Stop; calling Stop without a prior successful Start
        /// dereferences null.
        /// </summary>
        private IDisposable _webapp;

        public string Name { get { return "Owin Web Server for diagnostics"; } }

        public OwinWebDiagnosticComponent(
            string name,
            int port,
            IFirewallManager firewallManager,
            ICurrentStatusBuilder currentStatusBuilder,
            ICurrentStatusSerializer currentStatusSerializer,
            IZipBuilder zipBuilder,
            ILogSource logSource,
            ILogDataSource logDataSource,
            ISoftwareUpdater softwareUpdater,
            UbiPCIInterface ubiPciInterface
            )
        {
            _name = name;
            _port = port;
            _firewallManager = firewallManager;
            _currentStatusBuilder = currentStatusBuilder;
            _currentStatusSerializer = currentStatusSerializer;
            _zipBuilder = zipBuilder;
            _logSource = logSource;
            _logDataSource = logDataSource;
            _softwareUpdater = softwareUpdater;
            _ubiPciInterface = ubiPciInterface;
        }

        public void Start()
        {
            // The firewall rule is added before the server starts listening on the same port.
            _firewallManager.AddRule(_port);

            var router = new Router();
            router.Register("/edid", new EdidController(_ubiPciInterface));

            router.Register("/logs", new LogsController(_logSource));
            router.Register("/logs/clear", new LogsClearController(_logSource, _logDataSource, "/logs"));
            // The component name goes to the download controller together with the zip builder and
            // both log sources.
            router.Register("/logs/download", new LogsDownloadController(_zipBuilder, _logSource, _logDataSource, _name));
            
            router.Register("/stats", new StatsController(_currentStatusBuilder));
            router.Register("/stats/xml", new StatsXmlController(_currentStatusBuilder, _currentStatusSerializer));

            router.Register("/update", new UpdateController(_softwareUpdater));

            // The "*" host binds the listener on every host name for the port opened in the
            // firewall above.
            _webapp = WebApp.Start(String.Format("http://*:{0}", _port), router.Configuration);
        }

        public void Stop()
        {
            // Disposing the host stops the server; nulling the field lets a later Start create a
            // fresh one.
            _webapp.Dispose();
            _webapp = null;
        }
    }
}
