/*
 * Stops the current presentation for a CancelSharing request and reports StopPresenting's result;
 * the message body is not read.
 */
using Fix.Jalvera.Quateza.Common;
using System;

namespace ConejoCore.ServerCommands
{
    public class CancelSharing : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixMeeting ixrinixMeeting, string message)
        {
            try
            {
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;

                // An exception from StopPresenting skips this return and goes to HandleEx.
                serverResponse.Response = ixrinixMeeting.StopPresenting();

                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
