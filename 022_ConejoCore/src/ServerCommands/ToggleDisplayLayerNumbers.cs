/*
 * Reads a JSON boolean and blocks on the server's asynchronous SetDisplayLayerNumbers, returning
 * the task's boolean as the response.
 */
using System;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace ConejoCore.ServerCommands
{
	public class ToggleDisplayLayerNumbers : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				bool showNumbers = JsonConvert.DeserializeObject<Boolean>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;

				Task<bool> task = server.SetDisplayLayerNumbers(showNumbers);
				// Wait blocks until the task completes; if the task faults, Wait throws and the
				// catch returns HandleEx's result.
				task.Wait();

				response.Response = task.Result;

				return response;
			}
			catch (Exception ex)
			{
				// Also covers a message that is not a JSON boolean.
				return HandleEx(ex);
			}
		}
	}
}
