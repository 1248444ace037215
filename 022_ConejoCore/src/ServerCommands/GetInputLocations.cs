/*
 * Returns each input's ID paired with its rectangle, as given by the server, in a successful
 * response. The message is ignored, and the list from GetInputLocations is handed back as is
 * without filtering. A server exception becomes a failed response.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class GetInputLocations : ServerCommandBase<List<Tuple<Guid, Rectangle>>>
    {
        public static ServerResponse<List<Tuple<Guid, Rectangle>>> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<List<Tuple<Guid, Rectangle>>>();
                response.Success = true;

                List<Tuple<Guid, Rectangle>> inputLocations = server.GetInputLocations();

                response.Response = inputLocations;

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
