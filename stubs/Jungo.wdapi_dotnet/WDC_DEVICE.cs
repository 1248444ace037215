// Stand-in for Jungo.wdapi_dotnet.WDC_DEVICE: the WinDriver description of an open device.
using System;

namespace Jungo.wdapi_dotnet
{
	public class WDC_DEVICE
	{
		public IntPtr hDev;
		public WDC_ID id;
		public WDC_SLOT slot;
		public uint dwNumAddrSpaces;
		public WDC_ADDR_DESC[] pAddrDesc = new WDC_ADDR_DESC[0];
		public WD_CARD_REGISTER cardReg;
		public WD_INTERRUPT Int;
	}
}
