/*
 * Answers a pending meeting request: the JSON body becomes AnswerMeetingRequestArgs, whose request
 * id and answer go to the meeting object.
 */
using ConejoCore.Args;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;
using System;

namespace ConejoCore.ServerCommands
{
    public class AnswerMeetingRequest : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixMeeting ixrinixMeeting, string message)
        {
            try
            {
                var args = JsonConvert.DeserializeObject<AnswerMeetingRequestArgs>(message);
                var serverResponse = new ServerResponse<bool>();
                
                // Set before the call, but if deserializing or AnswerRequest throws, HandleEx's
                // result is returned instead, so true means the call returned.
                serverResponse.Success = true;
                serverResponse.Response = true;
                ixrinixMeeting.AnswerRequest(args.requestID, args.response);

                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
