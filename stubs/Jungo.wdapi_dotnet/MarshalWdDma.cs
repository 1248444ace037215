// Stand-in for Jungo.wdapi_dotnet.MarshalWdDma: reads the WD_DMA of a locked DMA buffer. No buffer is
// ever locked here, so there is none to read.
using System;

namespace Jungo.wdapi_dotnet
{
	public class MarshalWdDma
	{
		public object MarshalNativeToManaged(IntPtr pNativeData)
		{
			throw new ArgumentException("No DMA buffer is locked here.", "pNativeData");
		}
	}
}
