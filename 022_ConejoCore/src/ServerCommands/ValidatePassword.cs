/*
 * Deserializes ValidatePasswordArgs and checks the encrypted password for the given session type
 * through ISecurity.
 */
using System;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;
using ConejoCore.Args;

namespace ConejoCore.ServerCommands
{
	public class ValidatePassword : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(ISecurity security, String message)
		{
			try
			{
				var passwordArgs = JsonConvert.DeserializeObject<ValidatePasswordArgs>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// Response holds the validation result; Success true means only that no exception
				// occurred.
				response.Response = security.ValidatePassword(passwordArgs.EncryptedPassword, passwordArgs.sessionType);
				return response;
			}
			catch (Exception ex)
			{
				// Malformed JSON or a null args object ends up here.
				return HandleEx(ex);
			}
		}
	}
}
