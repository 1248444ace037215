/*
 * Handles a request for a new meeting password by asking the security service for one and wrapping
 * the returned string in a successful response. The message argument is not read.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class GenerateMeetingPassword : ServerCommandBase<String>
    {
        public static ServerResponse<String> Execute(ISecurity security, String message)
        {
            try
            {
                var response = new ServerResponse<String>();
                response.Success = true;

                response.Response = security.GenerateMeetingPassword();
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
