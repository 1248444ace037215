using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_SecuritySettingsChangedIxrinixExchangeMessage.cs
     * SecuritySettingsChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is change in security settings.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnSecuritySettingsChanged"/>
    public class SecuritySettingsChangedIxrinixExchangeMessage : StringDataFanoutMessage<SecuritySettings>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public SecuritySettingsChangedIxrinixExchangeMessage(Action<SecuritySettings> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The SecuritySettings passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public SecuritySettingsChangedIxrinixExchangeMessage(SecuritySettings payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for SecuritySettingsChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public SecuritySettingsChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // The payload is the security settings.
            return "SecuritySettingsChanged";
        }
    }
}
