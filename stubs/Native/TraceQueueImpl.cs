// Stands in for the native trace queue (TraceQueueImpl) that the native parts write to: it hands each
// message at or below its trace level to the managed callback it was created with (030's TraceQueue).
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TraceQueueImpl
{
	private IntPtr m_hOnTrace;
	private int m_traceLevel;

	/// <summary>Creates a queue whose messages go to the delegate (int level, string message) behind the GCHandle.</summary>
	public static TraceQueueImpl* Create(IntPtr onTraceHandle, int traceLevel)
	{
		TraceQueueImpl* impl = (TraceQueueImpl*)Module1.@new((ulong)sizeof(TraceQueueImpl));
		impl->m_hOnTrace = onTraceHandle;
		impl->m_traceLevel = traceLevel;
		return impl;
	}

	public static void Destroy(TraceQueueImpl* impl)
	{
		Module1.delete(impl);
	}

	public void SetTraceLevel(int traceLevel)
	{
		m_traceLevel = traceLevel;
	}

	public void Trace(int level, string message)
	{
		if (m_hOnTrace == IntPtr.Zero || level > m_traceLevel)
		{
			return;
		}
		Delegate onTrace = GCHandle.FromIntPtr(m_hOnTrace).Target as Delegate;
		if (onTrace != null)
		{
			onTrace.DynamicInvoke(level, message);
		}
	}
}
