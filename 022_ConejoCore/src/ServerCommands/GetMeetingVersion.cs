/*
 * Returns the meeting version number from GetVersion in a successful response built with an object
 * initializer. Unlike most commands in this folder, it takes no message argument.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class GetMeetingVersion : ServerCommandBase<int>
    {
        public static ServerResponse<int> Execute(IIxrinixMeeting ixrinixMeeting)
        {
            try
            {
                return new ServerResponse<int>
                {
                    Success = true,
                    Response = ixrinixMeeting.GetVersion()
                };
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
