using System.Threading.Tasks;
using Microsoft.Owin;
using Calrevel.Messaging.DiagnosticExchange;

namespace Calrevel.Quateza.Diagnostics.Web.Stats.Xml
{
    /// <summary>
    /// Sends the current status as XML.
    /// </summary>
    internal class StatsXmlController : IController
    {
        private readonly ICurrentStatusBuilder _currentStatusBuilder;
        private readonly ICurrentStatusSerializer _currentStatusSerializer;

        public StatsXmlController(ICurrentStatusBuilder currentStatusBuilder, ICurrentStatusSerializer currentStatusSerializer)
        {
            _currentStatusBuilder = currentStatusBuilder;
            _currentStatusSerializer = currentStatusSerializer;
        }

        public Task Handle(IOwinContext request)
        {
            request.Response.ContentType = "text/xml";
            return request.Response.WriteAsync(_currentStatusSerializer.Serialize(_currentStatusBuilder.GetCurrentStatus()));
        }
    }
}
