/*
 * Parses the message as an input index and returns the matching input ID from the server.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class GetInputIDByIndex : ServerCommandBase<Guid>
    {
        public static ServerResponse<Guid> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var index = 0;
                // A message that is not an integer, such as "abc" or an empty string, sends index
                // 999 instead of raising an error. A message of "2" passes 2 straight to
                // GetInputIDByIndex.
                if (!int.TryParse(message, out index))
                    index = 999;

                var response = new ServerResponse<Guid>();
                response.Success = true;
                response.Response = server.GetInputIDByIndex(index);
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
