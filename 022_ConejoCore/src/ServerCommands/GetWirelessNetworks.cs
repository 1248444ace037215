/*
 * Returns the wireless networks the server lists, as CalrevelWifiInfo entries, in a successful
 * response. The message argument is ignored and the server's list is passed on unchanged. Any
 * exception during the lookup becomes a logged, failed response through HandleEx.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Wifi;

namespace ConejoCore.ServerCommands
{
    public class GetWirelessNetworks : ServerCommandBase<List<CalrevelWifiInfo>>
    {
        public static ServerResponse<List<CalrevelWifiInfo>> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<List<CalrevelWifiInfo>>();
                response.Success = true;

                response.Response = server.GetWirelessNetworks();
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
