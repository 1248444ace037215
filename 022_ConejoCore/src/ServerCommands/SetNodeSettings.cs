/*
 * Deserializes NodeSettings from the JSON message and applies them through the server; the
 * server's boolean result becomes Response.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
	public class SetNodeSettings : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				// A malformed message throws here and goes straight to HandleEx.
				NodeSettings nodeSettings = JsonConvert.DeserializeObject<NodeSettings>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// Success is already true, but a throw here still returns HandleEx's response.
				response.Response = server.SetNodeSettings(nodeSettings);
				return response;
			}
			catch (Exception ex)
			{
				return HandleEx(ex);
			}
		}
	}
}
