/*
 * Deserializes SetInputVisibilityArgs and sets that input's visibility through the server,
 * returning its boolean result.
 */
using System;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;
using ConejoCore.Args;

namespace ConejoCore.ServerCommands
{
	public class ToggleInputVisibility : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				var visibilityArgs = JsonConvert.DeserializeObject<SetInputVisibilityArgs>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// A JSON null leaves visibilityArgs null, so this line throws and the catch
				// handles it.
				response.Response = server.SetInputVisibility(visibilityArgs.InputID, visibilityArgs.IsVisible);
				return response;
			}
			catch (Exception ex)
			{
				// Any throw, including malformed JSON, returns HandleEx's response.
				return HandleEx(ex);
			}
		}
	}
}
