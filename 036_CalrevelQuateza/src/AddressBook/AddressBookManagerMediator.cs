/*
 * Sends remote-site changes out on the fanout exchange. Start subscribes to the site source's
 * change event, and each event sends a message carrying the whole current site list rather than
 * only what changed. After Stop unsubscribes, changes are no longer sent.
 */
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;
using Calrevel.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;

namespace Calrevel.Quateza.AddressBook
{
    public class AddressBookManagerMediator : IComponent
    {
        public string Name
        {
            get { return "Address Book Manager"; }
        }

        private readonly IRemoteSiteSource _remoteSiteSource;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _fanoutSender;

        public AddressBookManagerMediator(IRemoteSiteSource remoteSiteSource, IExchangeSender<IIxrinixFanoutExchangeSendingMessage> fanoutSender)
        {
            _remoteSiteSource = remoteSiteSource;
            _fanoutSender = fanoutSender;
        }

        public void Start()
        {
            _remoteSiteSource.RemoteSitesChanged += RemoteSiteSourceOnRemoteSitesChanged;
        }

        public void Stop()
        {
            _remoteSiteSource.RemoteSitesChanged -= RemoteSiteSourceOnRemoteSitesChanged;

        }

        private void RemoteSiteSourceOnRemoteSitesChanged()
        {
            // The list is read when the event fires, so each message holds the source's state at
            // that moment.
            _fanoutSender.SendMessage(new RemoteSiteListChangedIxrinixExchangeMessage(_remoteSiteSource.GetRemoteSites()));
        }
    }
}
