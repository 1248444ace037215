using System;
using Calrevel.Messaging.Fanout.FanoutMessage;
using ConejoCore.Args;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_NoMultisiteLicenseIxrinixExchangeMessage.cs
     * NoMultisiteLicenseIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when the requesting WB does not have a mult-site license.
    /// </summary>
    /// <since>ARK_REL_3_2_SP_6</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnNoMultisiteLicenseMessage"/>
    public class NoMultisiteLicenseIxrinixExchangeMessage : StringDataFanoutMessage<NoMultiSiteLicenseArgs>,
        IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2_SP_6</since>
        public NoMultisiteLicenseIxrinixExchangeMessage(Action<NoMultiSiteLicenseArgs> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="name">The name of the requesting WB</param>
        /// <param name="ipaddress">The IP address of the requesting WB</param>
        /// <since>ARK_REL_3_2_SP_6</since>
        public NoMultisiteLicenseIxrinixExchangeMessage(string name, string ipaddress) : base(GetArgs(name, ipaddress)){}

        /// <summary>
        /// Holds only the name and IP address of the requesting whiteboard. Neither value is
        /// checked here.
        /// </summary>
        private static NoMultiSiteLicenseArgs GetArgs(string name, string ipaddress)
        {
            return new NoMultiSiteLicenseArgs
            {
                Name = name,
                IPAddress = ipaddress,
                
            };
        }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2_SP_6</since>
        public override string GetName()
        {
            // Unlike most messages here, the wire name keeps the full class-name suffix. Listeners
            // must match this longer string.
            return "NoMultisiteLicenseIxrinixExchangeMessage";
        }
    }
}
