/*
 * Deserializes SwapLayersArgs from the JSON message and swaps the two indexed layers through the
 * server, returning its boolean result.
 */
using System;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;
using ConejoCore.Args;

namespace ConejoCore.ServerCommands
{
	public class SwapLayers : ServerCommandBase<Boolean>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				var layerIndices = JsonConvert.DeserializeObject<SwapLayersArgs>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// A JSON null leaves layerIndices null, so this line throws and the catch handles
				// it.
				response.Response = server.SwapLayers(layerIndices.FirstLayer, layerIndices.SecondLayer);
				return response;
			}
			catch (Exception ex)
			{
				// Any throw is turned into HandleEx's response.
				return HandleEx(ex);
			}
		}
	}
}
