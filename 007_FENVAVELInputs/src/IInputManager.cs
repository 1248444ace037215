using System.Collections.Generic;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// Holds the input providers of a unit and passes on what happens to their inputs: each input
	/// added or removed, and the media its inputs deliver.
	/// </summary>
	public interface IInputManager
	{
		event InputAddedHandler InputAdded;
		event InputRemovedHandler InputRemoved;
		event MediaEventHandler MediaEvent;

		IEnumerable<IInputProvider> GetInputProviders();

		/// <summary>
		/// Disconnects every input that can be disconnected; sources must connect again.
		/// </summary>
		void RemoveAllInputs();

		/// <summary>
		/// The password every provider asks of its sources; null or empty turns it off.
		/// </summary>
		void SetIxrinixPassword(string password);
	}
}
