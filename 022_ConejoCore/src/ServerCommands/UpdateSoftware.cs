/*
 * Starts a software update in the background and replies at once; the direct overload first takes
 * the updater's lock and refuses if it is already held.
 */
using System;
using System.Threading.Tasks;

namespace ConejoCore.ServerCommands
{
	public class UpdateSoftware : ServerCommandBase<bool>
	{
		public static ServerResponse<bool> Execute(ISoftwareUpdater updater)
		{
			try
			{
				var response = new ServerResponse<bool>()
				{
					Response = true,
					Success = true
				};

				// The reply goes out before the update finishes; exceptions inside Task.Run never
				// reach this catch.
				Task.Run(() => updater.UpdateSoftware());

				return response;
			}
			catch (Exception ex)
			{
				return HandleEx(ex);
			}
		}

		public static ServerResponse<bool> Execute(IDirectSoftwareUpdater updater, byte[] data)
		{
			try
			{
				var response = new ServerResponse<bool>();

				var lockAcquired = updater.GetUpdateLock();
				// Without the lock, Success is false and Response keeps its default of false.
				if (!lockAcquired)
				{
					response.Success = false;
					response.ErrorMessage = "Update already in progress";
					return response;
				}

				response.Response = true;
				response.Success = true;

				// Update runs only after GetUpdateLock has returned true.
				Task.Run(() => updater.Update(data));

				return response;
			}
			catch (Exception ex)
			{
				return HandleEx(ex);
			}
		}
	}
}
