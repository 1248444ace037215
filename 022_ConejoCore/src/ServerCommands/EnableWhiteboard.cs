/*
 * Enables the whiteboard on request; no message body is taken, and the response is true unless the
 * call throws.
 */
using Fix.Jalvera.Quateza.Common;
using System;

namespace ConejoCore.ServerCommands
{
    public class EnableWhiteboard : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IWhiteboard whiteboard)
        {
            try
            {
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;

                // Response is fixed at true rather than taken from the whiteboard; an exception
                // here is handed to HandleEx instead.
                whiteboard.EnableWhiteboard(true);
                serverResponse.Response = true;

                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
