/*
 * Reports the current meeting role by returning the value from GetCurrentMeetingRole in a
 * successful response. The message is not used, and any exception from the call yields Success
 * false with its message.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;

namespace ConejoCore.ServerCommands
{
    public class GetCurrentMeetingRole : ServerCommandBase<MeetingRole>
    {
        public static ServerResponse<MeetingRole> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                var response = new ServerResponse<MeetingRole>();
                response.Success = true;

                response.Response = ixrinixMeeting.GetCurrentMeetingRole();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
