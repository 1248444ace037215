using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
/// <summary>
/// Message to indicate that Ixrinix should close any open windows that it controls
/// </summary>
/// <since>ARK_REL_3_2_SP_3</since>
/// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnClearUIPopups"/>
public class OnClearUiPopupsIxrinixExchangeMessage : DatalessFanoutMessage, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
    /// <summary>
    /// Callback method constructor, must not be null.
    /// </summary>
    /// <param name="onMessageReceived">The callback method, must not be null.</param>
    /// <since>ARK_REL_3_2_SP_3</since>
    public OnClearUiPopupsIxrinixExchangeMessage(Action onMessageReceived) : base(onMessageReceived) { }


    /// <summary>
    /// Constructor for OnClearUiPopupsIxrinixExchangeMessage
    /// </summary>
    /// <since>ARK_REL_3_2_SP_3</since>
    public OnClearUiPopupsIxrinixExchangeMessage()
    {
    }

    /// <summary>
    /// Gets the name of the message.
    /// </summary>
    /// <returns>The name to be used for the message.</returns>
    /// <since>ARK_REL_3_2_SP_3</since>
    public override string GetName()
    {
        // A dataless signal. The "On" prefix is part of the wire name.
        return "OnClearUiPopups";
    }
}
}
