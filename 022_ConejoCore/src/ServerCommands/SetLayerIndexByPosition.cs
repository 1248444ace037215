/*
 * Handles a layer-move command: the JSON message becomes SetLayerIndexByPositionArgs, its two
 * integer positions go to the server's SetLayerIndex, and that boolean becomes the response.
 */
using System;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;
using ConejoCore.Args;

namespace ConejoCore.ServerCommands
{
	public class SetLayerIndexByPosition : ServerCommandBase<Boolean>
	{
		public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
		{
			try
			{
				var layerIndices = JsonConvert.DeserializeObject<SetLayerIndexByPositionArgs>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// If SetLayerIndex throws, this response is dropped and HandleEx's result is
				// returned instead.
				response.Response = server.SetLayerIndex(layerIndices.LayerToMove, layerIndices.NewLayerPosition);
				return response;
			}
			catch (Exception ex)
			{
				// Also reached when the JSON is malformed or is null, which leaves layerIndices
				// null.
				return HandleEx(ex);
			}
		}
	}
}
