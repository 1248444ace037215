/*
 * Declares a fanout message whose payload is a CalrevelWifiStatus, usable through both exchange
 * message interfaces. It is built with a callback taking that status, with a status to send, or
 * empty.
 */
using System;
using Fix.Jalvera.Quateza.Wifi;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    public class WifiConnectionInfoIxrinixExchangeMessage
      : StringDataFanoutMessage<CalrevelWifiStatus>
      , IIxrinixFanoutExchangeListeningMessage
      , IIxrinixFanoutExchangeSendingMessage
    {

        public WifiConnectionInfoIxrinixExchangeMessage(Action<CalrevelWifiStatus> onMessageReceived)
          : base(onMessageReceived)
        {
        }
        public WifiConnectionInfoIxrinixExchangeMessage(CalrevelWifiStatus payloadToSend)
          : base(payloadToSend)
        {
        }
        /// <summary>
        /// The parameterless constructor supplies neither a callback nor a payload.
        /// </summary>
        public WifiConnectionInfoIxrinixExchangeMessage()
        {
        }

        public override String GetName() => "WifiConnectionInfo";
    }
}
