/*
 * Declares starting a software update and checking whether one is available.
 */
namespace ConejoCore
{
	public interface ISoftwareUpdater
	{
		void UpdateSoftware();

		ConejoCore.Args.IsSoftwareUpdateAvaliableArgs IsSoftwareUpdateAvailable();
	}
}
