/*
 * Ends the secure session on the security object and returns its boolean result; the message body
 * is not read.
 */
using Fix.Jalvera.Quateza;
using System;

namespace ConejoCore.ServerCommands
{
    public class EndSecureSession : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(ISecurity security, string message)
        {
            try
            {
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;

                // If EndSecureSession throws, HandleEx's result replaces this response.
                serverResponse.Response = security.EndSecureSession();

                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
