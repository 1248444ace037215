/*
 * Returns the number of outputs the server reports as an Int32 payload. The message is ignored. If
 * the call throws, the caller receives Success false, Response 0 and the exception message.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class GetOutputCount : ServerCommandBase<Int32>
    {
        public static ServerResponse<Int32> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<Int32>();
                response.Success = true;

                response.Response = server.GetOutputCount();
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
