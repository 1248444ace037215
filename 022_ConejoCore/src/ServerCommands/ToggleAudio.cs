/*
 * Deserializes an input's Guid and audio flag, then blocks on the server's asynchronous
 * SetInputAudioEnabled and returns its boolean result.
 */
using System;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;
using System.Threading.Tasks;
using ConejoCore.Args;

namespace ConejoCore.ServerCommands
{
	public class ToggleAudio : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				var audioArgs = JsonConvert.DeserializeObject<SetInputAudioEnabledArgs>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;

				Task<bool> task = server.SetInputAudioEnabled(audioArgs.InputID, audioArgs.IsAudioEnabled);
				// Blocks the calling thread until the task completes; a faulted task makes Wait
				// throw an AggregateException, which is caught below.
				task.Wait();

				response.Response = task.Result;
				return response;
			}
			catch (Exception ex)
			{
				// Bad JSON, a null args object or a faulted task all come here.
				return HandleEx(ex);
			}
		}
	}
}
