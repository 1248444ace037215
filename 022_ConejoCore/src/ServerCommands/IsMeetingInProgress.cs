/*
 * Answers whether a meeting is in progress by returning the meeting object's InMeeting flag in a
 * successful response. The message is ignored, and an exception on the property read becomes a
 * failed response with Response false.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;

namespace ConejoCore.ServerCommands
{
    public class IsMeetingInProgress : ServerCommandBase<Boolean>
    {
        public static ServerResponse<Boolean> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                var response = new ServerResponse<Boolean>();
                response.Success = true;

                response.Response = ixrinixMeeting.InMeeting;

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
