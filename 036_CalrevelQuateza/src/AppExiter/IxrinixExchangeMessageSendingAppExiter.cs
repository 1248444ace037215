/*
 * Exiter decorator that sends an ApplicationExiting message on the fanout exchange before it
 * passes any exit or restart to the wrapped exiter. If sending throws, the base class logs the
 * error and still forwards the exit.
 */
using FENVAVEL.Logging;
using Calrevel.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;

namespace Calrevel.Quateza.AppExiter
{
    public class IxrinixExchangeMessageSendingAppExiter : AppExiterDecoratorBase
    {
        private IExchangeSender<IIxrinixFanoutExchangeSendingMessage> FanoutSender { get; set; }
        private IAppExiter WrappedAppExiter { get; set; }
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.AppExiter.IxrinixExchangeMessageSendingAppExiter");

        public IxrinixExchangeMessageSendingAppExiter(IExchangeSender<IIxrinixFanoutExchangeSendingMessage> fanoutSender, IAppExiter wrappedAppExiter) : base(wrappedAppExiter)
        {
            FanoutSender = fanoutSender;
            WrappedAppExiter = wrappedAppExiter;
        }

        protected override bool ActionToRunBeforeExiting()
        {
            Log.Debug("Sending ApplicationExiting message");

            FanoutSender.SendMessage(new ApplicationExitingIxrinixExchangeMessage());

            // Returning true lets the wrapped exit go ahead once the message has been sent.
            return true;
        }
    }
}
