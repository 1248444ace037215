/*
 * Lists the server's inputs as QuatezaInputInfo entries in a successful response. The message
 * argument is not read, and a failure inside GetInputs is logged and reported through HandleEx
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class GetInputs : ServerCommandBase<List<QuatezaInputInfo>>
    {
        public static ServerResponse<List<QuatezaInputInfo>> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<List<QuatezaInputInfo>>();
                response.Success = true;

                response.Response = server.GetInputs();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
