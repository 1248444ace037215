/*
 * UpdateSoftware calls GetUpdateLock first and calls Update with the bytes only if it returns
 * true.
 */
namespace ConejoCore
{
	public interface IDirectSoftwareUpdater
	{
		bool GetUpdateLock();

		void Update(byte[] newSoftware);
	}
}
