/*
 * Shows or hides one input. The JSON message gives InputID and IsVisible, which go to
 * SetInputVisibility, and its boolean result becomes the payload. Malformed JSON throws before the
 * server is touched and yields a failed response.
 */
using System;
using ConejoCore.Args;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
    public class SetInputVisibility : ServerCommandBase<Boolean>
    {
        public static ServerResponse<Boolean> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var args = JsonConvert.DeserializeObject<SetInputVisibilityArgs>(message);

                var response = new ServerResponse<Boolean>();
                response.Success = true;
                response.Response = server.SetInputVisibility(args.InputID, args.IsVisible);
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
