/*
 * Answers a CheckIfTouchIsSetup request with the server's own check; the message argument is not
 * read.
 */
using Fix.Jalvera.Quateza;
using System;

namespace ConejoCore.ServerCommands
{
    public class CheckIfTouchIsSetup : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, string message)
        {
            try
            {
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;
                // Success stays true whatever the check returns; only an exception from the server
                // call goes to HandleEx.
                serverResponse.Response = server.CheckIfTouchIsSetup();
                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
