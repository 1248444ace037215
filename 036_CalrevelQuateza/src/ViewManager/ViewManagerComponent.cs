/*
 * On start, registers two JALVERA service handlers. Each handler turns its call into an Ixrinix
 * fanout message and reports success. Stop has no body.
 */
namespace Calrevel.Quateza.ViewManager
{
    using ConejoCore;

    using Fix.Jalvera.Quateza.Common;

    using Calrevel.Messaging.IxrinixExchange;
    using Calrevel.Messaging.IxrinixExchange.Message;
    using Calrevel.Messaging.Fanout;

    /// <summary>
    /// Exposes the info overlay over JALVERA and forwards each request to the fanout exchange.
    /// </summary>
    public class ViewManagerComponent : IComponent
    {
        #region IComponent implementation
        public string Name { get { return "View Manager"; } }

        public ViewManagerComponent(IJalveraServiceRegistrar jalveraServiceRegistrar, IExchangeSender<IIxrinixFanoutExchangeSendingMessage> ixrinixSender)
        {
            _jalveraServiceRegistrar = jalveraServiceRegistrar;
            _ixrinixSender = ixrinixSender;
        }

        public void Start()
        {
            // Handlers are registered only here, so nothing answers these message types until
            // Start has run.
            _jalveraServiceRegistrar.Register<bool>(MessageType.ToggleInfo, ToggleInfo);
            _jalveraServiceRegistrar.Register<IxrinixInfoVisibility, bool>(MessageType.SetInfoVisibility, SetInfoVisibility);
        }

        public void Stop()
        {
        }
        #endregion

        private bool ToggleInfo()
        {
            // Returns true once the message is handed to the sender, so the caller sees success
            // whatever any subscriber does with it.
            _ixrinixSender.SendMessage(new ToggleInfoIxrinixExchangeMessage());
            return true;
        }

        private bool SetInfoVisibility(IxrinixInfoVisibility infoVisibility)
        {
            // The visibility value goes into the message unchanged, and the result is always true,
            // as in ToggleInfo.
            _ixrinixSender.SendMessage(new SetInfoVisibilityIxrinixExchangeMessage(infoVisibility));
            return true;
        }

        private readonly IJalveraServiceRegistrar _jalveraServiceRegistrar;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _ixrinixSender;
    }
}
