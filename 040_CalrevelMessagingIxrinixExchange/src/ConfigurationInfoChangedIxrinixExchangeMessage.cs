using System;
using System.Linq;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Fix.Jalvera.Quateza;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_ConfigurationInfoChangedIxrinixExchangeMessage.cs
     * ConfigurationInfoChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when the configuration information has changed in Ixrinix.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.IxrinixExchange.IxrinixExchange.Callbacks.Sneding.IIxrinixExchangeCallback.OnConfigurationInfoChanged"/>
    public class ConfigurationInfoChangedIxrinixExchangeMessage : StringDataFanoutMessage<QuatezaConfigurationInfo>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public ConfigurationInfoChangedIxrinixExchangeMessage(Action<QuatezaConfigurationInfo> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The QuatezaConfigurationInfo passed from WB.</param>
        /// <since>ARK_REL_3_2</since>
        public ConfigurationInfoChangedIxrinixExchangeMessage(QuatezaConfigurationInfo payloadToSend) : base(payloadToSend) { }

        /// <summary>
        /// Constructor for ConfigurationInfoChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public ConfigurationInfoChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // Receivers match on this name to take the configuration info payload.
            return "ConfigurationInfoChanged";
        }
    }
}
