using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.Fanout.FanoutMessage;
using System;
using ConejoCore.Args;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_SecureSessionStateChangedIxrinixExchangeMessage.cs
     * SecureSessionStateChangedIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when there is change in secure session.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnSecureSessionStateChanged"/>
    public class SecureSessionStateChangedIxrinixExchangeMessage : StringDataFanoutMessage<SecureSessionStateChangedArgs>,
        IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public SecureSessionStateChangedIxrinixExchangeMessage(Action<SecureSessionStateChangedArgs> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="duration">The duration in minutes.</param>
        /// <param name="reason">The reason for the secure session state change.</param>
        /// <param name="encryptedPassword">The encrypted password.</param>
        /// <since>ARK_REL_3_2</since>
        public SecureSessionStateChangedIxrinixExchangeMessage(Int32 duration, SecuritySessionState reason, string encryptedPassword)
            : base(GetArgs(duration, reason, encryptedPassword))
        { }

        /// <summary>
        /// Constructor for SecureSessionStateChangedIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public SecureSessionStateChangedIxrinixExchangeMessage() { }

        /// <summary>
        /// Bundles the duration in minutes, the state reason and the password text as given.
        /// Nothing is encrypted at this point.
        /// </summary>
        private static SecureSessionStateChangedArgs GetArgs(Int32 duration, SecuritySessionState reason, string encryptedPassword)
        {
            return new SecureSessionStateChangedArgs
            {
                Duration = duration,
                Reason = reason,
                EncryptedPassword = encryptedPassword,
            };
        }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // Receivers get all three fields together in the args object.
            return "SecureSessionStateChanged";
        }
    }
}
