using Fix.Jalvera.Quateza.Common;
using System;

namespace ConejoCore.ServerCommands
{
    public class EndMeeting : ServerCommandBase<bool>
    {
        /// <summary>
        /// Reports true no matter what happens, unless EndCurrentMeeting throws. Then HandleEx
        /// builds the response.
        /// </summary>
        public static ServerResponse<bool> Execute(IIxrinixMeeting ixrinixMeeting, string message)
        {
            try
            {
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;

                serverResponse.Response = true;

                // using named pipes, so we don't need to make a return value
                // we just need to disconnect
                ixrinixMeeting.EndCurrentMeeting();

                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
