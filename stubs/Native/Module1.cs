// Stands in for the native C++ half of the wrapper folders 028-033 and 037: the decompiler's <Module>
// globals (operator new/delete, the buffer allocator and the mangled free functions their managed halves
// call). Native objects live in unmanaged memory from Marshal.AllocHGlobal; the SRTP cipher functions are
// in Module1.Crypto.cs.
using System;
using System.Runtime.InteropServices;

public static unsafe partial class Module1
{
	/// <summary>operator new: a zeroed block of unmanaged memory (throws OutOfMemoryException on failure).</summary>
	public static void* @new(ulong size)
	{
		byte* block = (byte*)Marshal.AllocHGlobal(new IntPtr((long)(size == 0 ? 1 : size)));
		for (ulong i = 0; i < size; i++)
		{
			block[i] = 0;
		}
		return block;
	}

	/// <summary>operator delete; a null pointer is ignored.</summary>
	public static void delete(void* block)
	{
		if (block != null)
		{
			Marshal.FreeHGlobal((IntPtr)block);
		}
	}

	/// <summary>The encoder's output buffer allocator.</summary>
	public static void* AllocateBuffer(ulong size)
	{
		return @new(size);
	}

	/// <summary>TimerImpl destructor: stops the timer thread.</summary>
	public static void atr(TimerImpl* timerImpl)
	{
		timerImpl->Stop();
	}

	/// <summary>RDPSecuredInvitationHashImpl destructor: the stand-in holds nothing.</summary>
	public static void akg(RDPSecuredInvitationHashImpl* hashImpl)
	{
	}

	/// <summary>
	/// RDPSecuredInvitationHashImpl::IsSignatureValid. The signature algorithm is not available here, so no
	/// signature is ever reported valid.
	/// </summary>
	public static bool akh(RDPSecuredInvitationHashImpl* hashImpl, byte* ticketInnerXml, int ticketInnerXmlCount,
		byte* password, int passwordCount, byte* signature, int signatureCount)
	{
		return false;
	}
}
