/*
 * Deserializes a PrimaryDisplay from the JSON message and applies it through SetPrimaryDisplay,
 * passing true as the second argument.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Interfaces;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
	public class SetPrimaryDisplayOutput : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				PrimaryDisplay display = JsonConvert.DeserializeObject<PrimaryDisplay>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				server.SetPrimaryDisplay(display, true);
				// SetPrimaryDisplay returns nothing, so Response is true whenever the call
				// completes without throwing.
				response.Response = true;
				return response;
			}
			catch (Exception ex)
			{
				// Malformed JSON or a throw from SetPrimaryDisplay ends up here.
				return HandleEx(ex);
			}
		}
	}
}
