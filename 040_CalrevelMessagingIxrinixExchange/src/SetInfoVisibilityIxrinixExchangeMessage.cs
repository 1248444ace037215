using System;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
/// <summary>
/// SetInfoVisibility message.
/// </summary>
/// <since>ARK_REL_3_1</since> 
public class SetInfoVisibilityIxrinixExchangeMessage : StringDataFanoutMessage<IxrinixInfoVisibility>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
    /// <summary>
    /// Callback method constructor, must not be null.
    /// </summary>
    /// <param name="onMessageReceived">The callback method, must not be null.</param>
    /// <since>ARK_REL_3_1</since> 
    public SetInfoVisibilityIxrinixExchangeMessage(Action<IxrinixInfoVisibility> onMessageReceived) : base(onMessageReceived) { }

    /// <summary>
    /// SetInfoVisibility Message
    /// </summary>
    /// <param name="payloadToSend">IxrinixInfoVisibility</param>
    /// <since>ARK_REL_3_1</since> 
    public SetInfoVisibilityIxrinixExchangeMessage(IxrinixInfoVisibility payloadToSend) : base(payloadToSend) { }


    /// <summary>
    /// SetInfoVisibility message constructor.
    /// </summary>
    /// <since>ARK_REL_3_1</since> 
    public SetInfoVisibilityIxrinixExchangeMessage()
    {
    }
 
    /// <summary>
    /// Gets the name of the message.
    /// </summary>
    /// <returns>The name to be used for the message.</returns>
    /// <since>ARK_REL_3_1</since> 
    public override string GetName()
    {
        // Identifies the visibility payload on the channel. The payload is carried in string form
        // by the base message type.
        return "SetInfoVisibility";
    }
}
}
