/*
 * Returns the whiteboard status object from GetWhiteBoardStatus in a successful response. The
 * message is not read. If the whiteboard call throws, HandleEx logs it and the caller gets Success
 * false with the exception text.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class GetWhiteBoardStatus : ServerCommandBase<WhiteBoardStatus>
    {
        public static ServerResponse<WhiteBoardStatus> Execute(IWhiteboard whiteboard, String message)
        {
            try
            {
                var response = new ServerResponse<WhiteBoardStatus>();
                response.Success = true;

                response.Response = whiteboard.GetWhiteBoardStatus();
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
