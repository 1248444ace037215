// Stand-in for Jungo.wdapi_dotnet.WD_ITEMS: one resource (memory, I/O, interrupt) of a card.
namespace Jungo.wdapi_dotnet
{
	public struct WD_ITEMS
	{
		public uint item;
		public ITEMS_UNION I;

		public struct ITEMS_UNION
		{
			public MEM_ITEM Mem;
			public IO_ITEM IO;
		}

		public struct MEM_ITEM
		{
			public ulong dwPhysicalAddr;
		}

		public struct IO_ITEM
		{
			public ulong dwAddr;
		}
	}
}
