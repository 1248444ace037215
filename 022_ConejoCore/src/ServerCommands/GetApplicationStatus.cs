/*
 * Returns the server's application status in a successful response. The message is ignored. If
 * GetApplicationStatus throws, HandleEx logs the exception and returns a response with Success
 * false and the exception message.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class GetApplicationStatus : ServerCommandBase<ApplicationStatus>
    {
        public static ServerResponse<ApplicationStatus> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<ApplicationStatus>();
                response.Success = true;

                response.Response = server.GetApplicationStatus();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
