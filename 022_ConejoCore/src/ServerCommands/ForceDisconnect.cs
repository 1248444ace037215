/*
 * Disconnects the client whose GUID is in the body, waiting for the server's task and returning
 * its result.
 */
using Fix.Jalvera.Quateza;
using System;

namespace ConejoCore.ServerCommands
{
    public class ForceDisconnect : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, string message)
        {
            try
            {
                // Quotes just get in the way, strip them off.
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;
                message = message.Replace("\"", "");
                Guid guid;
                // Example: a GUID wrapped in JSON quotes parses once they are removed; any other
                // text leaves Success false and skips the server call.
                if (Guid.TryParse(message, out guid))
                {
                    var t = server.ForceDisconnect(guid);
                    // Blocks this worker until the disconnect finishes; a faulted task throws here
                    // and goes to HandleEx.
                    t.Wait();
                    serverResponse.Response = t.Result;
                }
                else
                    serverResponse.Success = false;

                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
