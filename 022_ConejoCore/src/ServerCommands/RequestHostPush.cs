/*
 * Parses a GUID from the message and passes it to ChangePresenter, returning true once that call
 * completes.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class RequestHostPush : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                // Quotes are stripped so that a JSON-encoded string with surrounding quotes still
                // parses. A malformed GUID throws FormatException, which HandleEx reports.
                var id = Guid.Parse(message.Replace("\"", ""));

                var response = new ServerResponse<bool>();
                response.Success = true;
                response.Response = true;

                ixrinixMeeting.ChangePresenter(id);

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
