/*
 * Asks the server to set the first touch screen association and replies true. The message is
 * ignored, and the true response is discarded for a failed one if SetFirstTouchScreenAssociation
 * throws.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class SetFirstTouchScreenAssociation : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var response = new ServerResponse<bool>();
                response.Success = true;
                response.Response = true;

                server.SetFirstTouchScreenAssociation();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
