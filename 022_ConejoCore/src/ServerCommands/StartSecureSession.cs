/*
 * Starts a secure session through ISecurity and returns the string it produces as the response.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
	public class StartSecureSession : ServerCommandBase<string>
	{
		public static ServerResponse<string> Execute(ISecurity security, string message)
		{
			try
			{
				ServerResponse<string> response = new ServerResponse<string>();
				response.Success = true;
				
				response.Response = security.StartSecureSession();
				return response;
			}
			catch (Exception ex)
			{
				// A throw from StartSecureSession returns HandleEx's result instead.
				return HandleEx(ex);
			}
		}
	}
}
