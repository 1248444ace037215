using Microsoft.Owin;
using Calrevel.Messaging.DiagnosticExchange;

namespace Calrevel.Quateza.Diagnostics.Web.Stats
{
    /// <summary>
    /// Shows the current status.
    /// </summary>
    internal class StatsController : ViewControllerBase<CurrentStatus>
    {
        private readonly ICurrentStatusBuilder _currentStatusBuilder;

        public StatsController(ICurrentStatusBuilder currentStatusBuilder) : base("Calrevel.Quateza.Diagnostics.Web.Stats.Stats.cshtml")
        {
            _currentStatusBuilder = currentStatusBuilder;
        }

        protected override CurrentStatus GetModel(IOwinContext request)
        {
            return _currentStatusBuilder.GetCurrentStatus();
        }
    }
}
