/*
 * Reads a JSON boolean and passes it to the server's SetSingleSource, which returns nothing.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
	public class SetSingleSource : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				bool singleSource = JsonConvert.DeserializeObject<Boolean>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				server.SetSingleSource(singleSource);
				// Response is true whenever SetSingleSource returns without throwing.
				response.Response = true;
				return response;
			
			}
			catch (Exception ex)
			{
				// A message that is not a valid JSON boolean throws during deserialization and is
				// handled here.
				return HandleEx(ex);
			}
		}
	}
}
