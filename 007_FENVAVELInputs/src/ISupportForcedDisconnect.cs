namespace FENVAVEL.Inputs
{
	/// <summary>
	/// Supplements the IInput interface to provide an operator the ability to forcefully disconnect an Input
	/// </summary>
	public interface ISupportForcedDisconnect
	{
		/// <summary>
		/// Disconnects the Input without regard to whether the connection might want to be restablished by reconnecting to the source
		/// </summary>
		/// <returns>True if Input supports forced disconnect and request has been issued to the Input</returns>
		bool ForceDisconnect();
	}
}
