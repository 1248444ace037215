/*
 * Declares a fanout message whose payload is a WapCapacity value, built with a callback taking
 * that value, with a value to send, or empty. The enum below lists three levels plus alias names
 * for them.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    public class WapCapacityChangedIxrinixExchangeMessage
      : StringDataFanoutMessage<WapCapacity>
      , IIxrinixFanoutExchangeListeningMessage
      , IIxrinixFanoutExchangeSendingMessage
    {

        public WapCapacityChangedIxrinixExchangeMessage(Action<WapCapacity> onMessageReceived) : base(onMessageReceived)
        {
        }
        public WapCapacityChangedIxrinixExchangeMessage(WapCapacity payloadToSend) : base(payloadToSend)
        {
        }
        public WapCapacityChangedIxrinixExchangeMessage()
        {
        }

        public override String GetName() => "WapCapacityChanged";
    }

    /// <summary>
    /// The aliases share numeric values with the first three members, so Available ==
    /// SlotsAvailable is true and a switch cannot list both as separate cases.
    /// </summary>
    public enum WapCapacity
    {
        SlotsAvailable = 0,
        AlmostFull     = 1,
        Full           = 2,
        // Names the server's access point policy uses (same values; the payload is the number).
        Available      = SlotsAvailable,
        NearlyMax      = AlmostFull,
        Max            = Full,
    }
}
