/*
 * Asks the meeting to have the host start presenting, via RequestToHostToStartPresenting. The
 * response is marked true before the call, and HandleEx replaces it with a failed response if the
 * call throws.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class RequestHostPull : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                var response = new ServerResponse<bool>();
                response.Success = true;
                response.Response = true;

                ixrinixMeeting.RequestToHostToStartPresenting();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
