/*
 * Deserializes SecuritySettings from the JSON message and applies them through ISecurity; that
 * call's boolean result is the response.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
	public class SetSecuritySettings : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(ISecurity security, String message)
		{
			try
			{
				SecuritySettings securitySettings = JsonConvert.DeserializeObject<SecuritySettings>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// A throw here replaces this already-successful response with HandleEx's result.
				response.Response = security.SetSecuritySettings(securitySettings);
				return response;
			}
			catch (Exception ex)
			{
				// Malformed JSON in the message also lands here.
				return HandleEx(ex);
			}
		}
	}
}
