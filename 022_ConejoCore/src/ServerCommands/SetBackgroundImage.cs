/*
 * Reads background image options from a JSON message and applies them on the server, returning
 * SetBackgroundImage's boolean result.
 */
using System;
using ConejoCore.Args;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
    public class SetBackgroundImage : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
        {
            try
            {
                // The args object supplies Option, FileName and RemoveAfterCopy. A literal JSON
                // null yields null args, so the member access below throws into HandleEx.
                var args = JsonConvert.DeserializeObject<SetBackgroundImageArgs>(message);

                var response = new ServerResponse<bool>();
                response.Success = true;

                response.Response = server.SetBackgroundImage(args.Option, args.FileName, args.RemoveAfterCopy);

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
