using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Wifi;
using Newtonsoft.Json;
using System;

namespace ConejoCore.ServerCommands
{
    public class ConnectToWirelessNetwork : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, string message)
        {
            try
            {
                // The message must deserialize to CalrevelWifiInfo. A literal null body gives a null
                // object, which is passed on unchanged.
                var wlanInputObject = JsonConvert.DeserializeObject<CalrevelWifiInfo>(message);
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;
                serverResponse.Response = server.ConnectToWirelessNetwork(wlanInputObject);
                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
