using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
/// <summary>
/// Broadcast to ixrinix to toggle info visibility.
/// </summary>
/// <since>ARK_REL_3_1</since> 
public class ToggleInfoIxrinixExchangeMessage : DatalessFanoutMessage, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
    /// <summary>
    /// ToggleInfoIxrinixExchangeMessage constructor.
    /// </summary>
    /// <param name="onMessageReceived">The callback to execute.</param>
    public ToggleInfoIxrinixExchangeMessage(Action onMessageReceived) : base(onMessageReceived) { }


    /// <summary>
    /// ToggleInfoIxrinixExchangeMessage message constructor.
    /// </summary>
    public ToggleInfoIxrinixExchangeMessage()
    {
    }

    /// <summary>
    /// Gets the name of the message.
    /// </summary>
    /// <returns>The name to be used for the message.</returns>
    public override string GetName()
    {
        // Has no payload, so every receipt toggles the visibility. Sending it twice returns to the
        // starting state.
        return "ToggleInfo";
    }
}
}
