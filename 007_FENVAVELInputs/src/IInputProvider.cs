using System.Collections.Generic;
using System.Net;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// Raised by an IInputProvider when it discovers an input or loses one.
	/// </summary>
	public delegate void InputAddedHandler(object sender, IInput inputAdded);
	public delegate void InputRemovedHandler(object sender, IInput inputRemoved);

	/// <summary>
	/// An interface that supports discovery of Inputs
	/// </summary>
	public interface IInputProvider
	{
		/// <summary>
		/// Inputs added or removed through these events are the ones returned by GetCurrentInputs.
		/// </summary>
		event InputAddedHandler InputAdded;
		event InputRemovedHandler InputRemoved;

		bool IsRunning { get; }

		bool Startup();
		void Shutdown();

		/// <summary>
		/// Controls whether new Inputs can be added and discovered
		/// </summary>
		bool AllowNewInputs { get; set; }

		/// <summary>
		/// Sets the friendly name of this provider, to be transmitted to the receiver
		/// </summary>
		/// <param name="name">The friendly name of this provider</param>
		void SetName(string name);

		/// <summary>
		/// Get all currently discovered Inputs maintained by this Provider 
		/// </summary>
		IEnumerable<IInput> GetCurrentInputs();

		/// <summary>
		/// Sets the password that will successfully authenticate this provider with a receiver
		/// </summary>
		/// <param name="password">
		/// The password that a receiver will need to be able to successfully authenticate
		/// with this provider. A null or empty value will disable this feature
		/// </param>
		void SetPassword(string password);

		/// <summary>
		/// Adds the provider to the specified Multicast IPv4 or Multicast IPv6 group
		/// </summary>
		void AddMembershipIntoMGrp(IPAddress groupAddress);

		/// <summary>
		/// Removes the provider from the specified Multicast IPv4 or Multicast IPv6 group
		/// </summary>
		void DropMembershipFromMGrp(IPAddress groupAddress);
	}
}
