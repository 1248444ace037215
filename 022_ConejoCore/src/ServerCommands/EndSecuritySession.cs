/*
 * Ends a security session described by the JSON body, which must deserialize to
 * SecuritySessionState, and answers true once the call returns.
 */
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;
using System;

namespace ConejoCore.ServerCommands
{
    public class EndSecuritySession : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(ISecurity security, string message)
        {
            try
            {
                // A body that is not valid JSON for this type throws here, before any response is
                // built, and HandleEx handles it.
                var status = JsonConvert.DeserializeObject<SecuritySessionState>(message);
                var serverResponse = new ServerResponse<bool>();
                serverResponse.Success = true;

                security.EndSecuritySession(status);
                serverResponse.Response = true;
                return serverResponse;
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
