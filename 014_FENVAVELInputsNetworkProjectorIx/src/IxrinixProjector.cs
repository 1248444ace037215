/*
 * Declares two delegate signatures, each passing a sender and an affected IInput.
 */
namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
	public delegate void RDPAddedHandler(object sender, IInput inputAdded);

	public delegate void RDPRemovedHandler(object sender, IInput inputRemoved);
}
