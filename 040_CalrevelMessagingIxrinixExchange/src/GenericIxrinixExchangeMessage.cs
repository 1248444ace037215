using System;
using Fix.Network.Wcf.Common.Common;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Calrevel.Quateza.Common;
using Calrevel.Configuration;
using ConejoCore.Args;
using Fix.Jalvera.Quateza;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_GenericIxrinixExchangeMessage.cs
     * GenericIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message function for feedback to Ixrinix and WB for all genera errors.
    /// </summary>
    /// <since>ARK_REL_3_2_SP_5</since>
    public class GenericIxrinixExchangeMessage : StringDataFanoutMessage<GenericMessageReceivedArgs>,
        IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {

        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2_SP_5</since>
        public GenericIxrinixExchangeMessage(Action<GenericMessageReceivedArgs> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="response">The Response that passed from WB contains response and response type</param>
        /// <param name="args">The Args that passed from WB contain additional args.</param>
        /// <since>ARK_REL_3_2_SP_5</since>
        public GenericIxrinixExchangeMessage(GenericResponse response, string args) : base(GetArgs(response, args)) { }

        /// <summary>
        /// Constructor for GenericIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2_SP_5</since>
        public GenericIxrinixExchangeMessage() { }

        /// <summary>
        /// Flattens the response into plain fields so that receivers need no knowledge of the
        /// response types. For example, a response type whose integer value is 3 goes out as 3, and
        /// the response value goes out as its ToString text.
        /// </summary>
        private static GenericMessageReceivedArgs GetArgs(GenericResponse response, string args)
        {
            // The args string is stored in the IP field. response must not be null, or building
            // the args throws before anything is sent.
            return new GenericMessageReceivedArgs
            {
                ResponseType = (int)response.ResponseType,
                ID = response.Response.ToString(),
                IP = args
            };
        }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2_SP_5</since>
        public override string GetName()
        {
            // The wire name is "GenericMessage", not the class name. Listeners must use this exact
            // string.
            return "GenericMessage";
        }
    }
}
