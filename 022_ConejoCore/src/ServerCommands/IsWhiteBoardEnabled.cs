/*
 * Reports whether the whiteboard is enabled by returning its IsVisible flag, so "enabled" here
 * means currently visible. The message is ignored, and an exception from the read yields a failed
 * response.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class IsWhiteBoardEnabled : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IWhiteboard whiteboard, String message)
        {
            try
            {
                var response = new ServerResponse<bool>();
                response.Success = true;

                response.Response = whiteboard.IsVisible;
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
