using System;
using ConejoCore.Args;
using Newtonsoft.Json;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    // This command kicks off the manage meeting process.   The caller
    // (GUI) provides a list of peoples to invite and drop.
    //
    public class ManageMeeting : ServerCommandBase<String>
    {
        public static ServerResponse<String> Execute(IIxrinixMeeting ixrinixMeeting, String message)
        {
            try
            {
                // The message is JSON for ManageMeetingArgs. Malformed JSON throws, which gives an
                // error reply. A null message makes args null, and the call below then throws.
                var args = JsonConvert.DeserializeObject<ManageMeetingArgs>(message);

                var response = new ServerResponse<String>();
                response.Success = true;

                response.Response = ixrinixMeeting.ManageMeeting(args.AddList, args.DropList);

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
