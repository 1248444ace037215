/*
 * Asks the server to rotate its layers and returns the boolean result of RotateLayers as the
 * payload. The message is ignored, and an exception becomes a logged failed response.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class RotateLayers : ServerCommandBase<Boolean>
    {
        public static ServerResponse<Boolean> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<Boolean>();
                response.Success = true;
                response.Response = server.RotateLayers();
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
