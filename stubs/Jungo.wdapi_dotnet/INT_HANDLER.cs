// Stand-in for Jungo.wdapi_dotnet.INT_HANDLER: the interrupt callback WDC_IntEnable takes.
using System;

namespace Jungo.wdapi_dotnet
{
	public delegate void INT_HANDLER(IntPtr pDev);
}
