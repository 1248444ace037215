/*
 * Returns the server's output info in a successful response. Nothing in the message is used, and a
 * failing GetOutputInfo call produces a failed response whose ErrorMessage holds the exception
 * text.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class GetOutputInfo : ServerCommandBase<QuatezaOutputInfo>
    {
        public static ServerResponse<QuatezaOutputInfo> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<QuatezaOutputInfo>();
                response.Success = true;

                response.Response = server.GetOutputInfo();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
