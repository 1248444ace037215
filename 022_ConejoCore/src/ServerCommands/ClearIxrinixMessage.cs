/*
 * Clears a message on the server, passing the request body straight through and returning the
 * server's boolean result.
 */
using Fix.Jalvera.Quateza;
using System;

namespace ConejoCore.ServerCommands
{
    public class ClearIxrinixMessage : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, string message)
        {
            try
            {
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;
                // The body is not deserialized, so any JSON quotes around it reach the server
                // unchanged.
                serverResponse.Response = server.ClearIxrinixMessage(message);
                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
