/*
 * Answers status requests over the diagnostic message exchange. Start hands the listener a
 * RequestCurrentStatusMessage carrying SendCurrentStatusMessage as its callback. When that
 * callback runs, it asks the status builder for a fresh snapshot and sends it back through the
 * sender as a CurrentStatusMessage. Stop does nothing, so the listener registration made in Start
 * stays in place.
 */
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.DiagnosticExchange.Message;
using Calrevel.Messaging.Fanout;

namespace Calrevel.Quateza.Diagnostics
{
    public class ExchangeMessageDiagnosticComponent : IComponent
    {
        private readonly ICurrentStatusBuilder _currentStatusBuilder;
        private readonly IExchangeSender<IDiagnosticSendingMessage> _diagnosticExchangeSender;
        private readonly IExchangeClient<IDiagnosticListeningMessage> _diagnosticExchangeListener;

        public string Name {get { return "Diagnostic Message Exchange"; } }

        public ExchangeMessageDiagnosticComponent(ICurrentStatusBuilder currentStatusBuilder, IExchangeSender<IDiagnosticSendingMessage> diagnosticExchangeSender, IExchangeClient<IDiagnosticListeningMessage> diagnosticExchangeListener)
        {
            _currentStatusBuilder = currentStatusBuilder;
            _diagnosticExchangeSender = diagnosticExchangeSender;
            _diagnosticExchangeListener = diagnosticExchangeListener;
        }

        public void Start()
        {
            _diagnosticExchangeListener.Listen(new RequestCurrentStatusMessage(SendCurrentStatusMessage));
        }

        private void SendCurrentStatusMessage()
        {
            // The status is built at the moment of each request, not cached.
            _diagnosticExchangeSender.SendMessage(new CurrentStatusMessage(_currentStatusBuilder.GetCurrentStatus()));
        }

        public void Stop()
        {
        }
    }
}
