/*
 * Moves a layer using two IDs from a JSON message, LayerToMoveID and NewLayerPositionID, and
 * returns the server's boolean result. The class declares bool and Execute declares Boolean, which
 * are the same type. Malformed JSON yields a failed response.
 */
using System;
using ConejoCore.Args;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
    public class SetLayerIndex : ServerCommandBase<bool>
    {
        public static ServerResponse<Boolean> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var args = JsonConvert.DeserializeObject<SetLayerIndexArgs>(message);

                var response = new ServerResponse<Boolean>();
                response.Success = true;
                response.Response = server.SetLayerIndex( args.LayerToMoveID, args.NewLayerPositionID );
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
