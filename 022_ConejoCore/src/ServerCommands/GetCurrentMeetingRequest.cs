/*
 * Returns the pending meeting requests from the meeting object in a successful response. The
 * message argument is unused, and the list from GetPendingMeetingRequests is handed back exactly
 * as returned, empty or not.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;

namespace ConejoCore.ServerCommands
{
    public class GetCurrentMeetingRequest : ServerCommandBase<List<MeetingRequest>>
    {
        public static ServerResponse<List<MeetingRequest>> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                var response = new ServerResponse<List<MeetingRequest>>();
                response.Success = true;

                response.Response = ixrinixMeeting.GetPendingMeetingRequests();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
