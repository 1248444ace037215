/*
 * Calls the server's ToggleForceDisplay and returns its boolean result; the message is not read.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
	public class ToggleForceDisplay : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				response.Response = server.ToggleForceDisplay();
				return response;
			}
			catch (Exception ex)
			{
				// A throw from ToggleForceDisplay returns HandleEx's result.
				return HandleEx(ex);
			}
		}
	}
}
