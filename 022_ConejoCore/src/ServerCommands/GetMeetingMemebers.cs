/*
 * Returns the meeting's member list as the response payload. The message argument is ignored.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;

namespace ConejoCore.ServerCommands
{
    public class GetMeetingMemebers : ServerCommandBase<List<MeetingMember>>
    {
        public static ServerResponse<List<MeetingMember>> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                // Success is never set here, so its true value comes from the ServerResponse
                // constructor default.
                var response = new ServerResponse<List<MeetingMember>>();

                response.Response = ixrinixMeeting.Members;

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
