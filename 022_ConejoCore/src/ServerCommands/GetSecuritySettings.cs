/*
 * Returns the current security settings from the security service in a successful response. The
 * message argument is unused, and an exception from GetSecuritySettings is logged and reported as
 * Success false with its message.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class GetSecuritySettings : ServerCommandBase<SecuritySettings>
    {
        public static ServerResponse<SecuritySettings> Execute(ISecurity security, String message)
        {
            try
            {
                var response = new ServerResponse<SecuritySettings>();
                response.Success = true;

                response.Response = security.GetSecuritySettings();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
