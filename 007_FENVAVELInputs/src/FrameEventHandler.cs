/*
 * Declares the callback signature that receives one media event's arguments.
 */
namespace FENVAVEL.Inputs
{
	public delegate void MediaEventHandler(MediaEventArgs args);
}
