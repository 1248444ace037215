/*
 * Deserializes a remote site from the JSON message and adds it to the address book manager.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
	public class SetRemoteSite : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(IIxrinixAddressBookManager addressBookManager, String message)
		{
			try
			{
				Fix.RemoteSite.RemoteSite remote = JsonConvert.DeserializeObject<Fix.RemoteSite.RemoteSite>(message);

				ServerResponse<Boolean> response = new ServerResponse<Boolean>();
				response.Success = true;
				// Response is set to true before Add runs; if Add throws, the catch returns
				// HandleEx's result and this object is discarded.
				response.Response = true;
				addressBookManager.Add(remote);

				return response;
			}
			catch (Exception ex)
			{
				// Also handles malformed JSON from the deserialization step.
				return HandleEx(ex);
			}
		}
	}
}
