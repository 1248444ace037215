/*
 * Reads a JSON boolean and blocks until the server's asynchronous SetShowInputsUponConnection
 * finishes, then returns that task's result.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace ConejoCore.ServerCommands
{
	public class SetShowInputsUponConnection : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				bool showInputs = JsonConvert.DeserializeObject<Boolean>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;

				Task<bool> task = server.SetShowInputsUponConnection(showInputs);
				// Wait blocks the calling thread; a faulted task makes Wait throw an
				// AggregateException, which the catch below handles.
				task.Wait();

				response.Response = task.Result;
				return response;
			}
			catch (Exception ex)
			{
				// Covers both bad JSON and a faulted task.
				return HandleEx(ex);
			}
		}
	}
}
