// Stands in for the native heap the demuxer (032) is allocated from.
public static unsafe class NativeHeap
{
	public static void* Allocate(ulong size)
	{
		return Module1.@new(size);
	}

	public static void Free(void* block)
	{
		Module1.delete(block);
	}
}
