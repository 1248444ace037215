/*
 * Fetches the server's configuration info and returns it as the response payload. The incoming
 * message plays no part, and a throwing server call is turned into a failed response carrying the
 * exception's message.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class GetConfigurationInfo : ServerCommandBase<QuatezaConfigurationInfo>
    {
        public static ServerResponse<QuatezaConfigurationInfo> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<QuatezaConfigurationInfo>();
                response.Success = true;

                response.Response = server.GetConfigurationInfo();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
