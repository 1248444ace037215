/*
 * Ends the current meeting through EndCurrentMeeting and replies true. The message is not read.
 * Response true is set before the call but is replaced by a failed response if the call throws.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class RespondToEndMeetingRequest : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                var response = new ServerResponse<bool>();
                response.Success = true;
                response.Response = true;

                ixrinixMeeting.EndCurrentMeeting();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
