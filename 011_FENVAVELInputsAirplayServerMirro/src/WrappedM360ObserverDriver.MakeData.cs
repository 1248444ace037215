using System;
using System.Runtime.InteropServices;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.API
{
	public partial class WrappedM360ObserverDriver
	{
		/// <summary>
		/// Copies the bytes into a native block for one callback; the caller frees it with
		/// Module1.Deallocate.
		/// </summary>
		private unsafe void* MakeData(byte[] data)
		{
			void* block = Module1.@new((ulong)data.Length);
			Marshal.Copy(data, 0, (IntPtr)block, data.Length);
			return block;
		}
	}
}
