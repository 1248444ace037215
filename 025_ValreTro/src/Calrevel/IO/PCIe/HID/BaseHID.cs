/*
 * Holds a device address and a modifier byte; subclasses set its bits with OR and clear them with
 * AND-NOT.
 */
namespace Calrevel.IO.PCIe.HID
{
	public abstract class BaseHID
	{
		protected byte _mod;
		protected byte _address;

		public BaseHID (byte address)
		{
			_address = address;
		}

		protected void TurnModifierOn(int turnOn)
		{
			_mod = (byte)(_mod | turnOn);
		}

		protected void TurnModifierOff(int turnOff)
		{
			_mod = (byte)(_mod & ~(turnOff));
		}
	}
}
