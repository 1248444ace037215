/*
 * Returns the server's node settings in a successful response. The message argument plays no part,
 * and an exception from GetNodeSettings is caught, logged by HandleEx and returned as Success
 * false with its message.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class GetNodeSettings : ServerCommandBase<NodeSettings>
    {
        public static ServerResponse<NodeSettings> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<NodeSettings>();
                response.Success = true;

                response.Response = server.GetNodeSettings();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
