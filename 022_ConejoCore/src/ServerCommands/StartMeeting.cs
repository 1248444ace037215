/*
 * Deserializes a JSON list of remote sites and starts a meeting with them; StartMeeting's boolean
 * result is the response.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
	public class StartMeeting : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IIxrinixMeeting ixrinixMeeting, String message)
		{
			try
			{
				List<Fix.RemoteSite.RemoteSite> remoteSites = JsonConvert.DeserializeObject<List<Fix.RemoteSite.RemoteSite>>(message);
				
				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// An empty JSON array yields an empty list, which is passed through unchanged.
				response.Response = ixrinixMeeting.StartMeeting(remoteSites);
				return response;
			}
			catch (Exception ex)
			{
				// Malformed JSON or a throw from StartMeeting returns HandleEx's result.
				return HandleEx(ex);
			}
		}
	}
}
