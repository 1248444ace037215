/*
 * Declares a fanout message carrying a CalrevelWifiSignalStrength, built with a callback receiving
 * that value, with a value to send, or with no arguments.
 */
using System;
using Calrevel.Quateza.Wifi;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    public class WifiSignalStrengthIxrinixExchangeMessage
      : StringDataFanoutMessage<CalrevelWifiSignalStrength>
      , IIxrinixFanoutExchangeListeningMessage
      , IIxrinixFanoutExchangeSendingMessage
    {

        public WifiSignalStrengthIxrinixExchangeMessage(Action<CalrevelWifiSignalStrength> onMessageReceived)
          : base(onMessageReceived)
        {
        }
        public WifiSignalStrengthIxrinixExchangeMessage(CalrevelWifiSignalStrength payloadToSend)
          : base(payloadToSend)
        {
        }
        public WifiSignalStrengthIxrinixExchangeMessage()
        {
        }

        /// <summary>
        /// GetName returns a constant, so every instance reports the same name whatever its
        /// payload.
        /// </summary>
        public override String GetName() => "WifiSignalStrength";
    }
}
