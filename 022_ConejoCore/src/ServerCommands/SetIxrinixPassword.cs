/*
 * Sets the Ixrinix password through the security service, using the encrypted password and
 * duration from a JSON message, and returns the service's boolean result. The password is passed
 * on as received, and bad JSON yields a failed response via HandleEx.
 */
using System;
using ConejoCore.Args;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
    public class SetIxrinixPassword : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(ISecurity security, String message)
        {
            try
            {
                var args = JsonConvert.DeserializeObject<SetIxrinixPasswordArgs>(message);

                var response = new ServerResponse<bool>();
                response.Success = true;

                response.Response = security.SetIxrinixPassword(args.EncryptedPassword, args.Duration);

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
