// Stands in for the native high-resolution periodic timer (TimerImpl, a Windows timer-queue timer): a
// background thread that waits the due time, then calls the managed callback (bool timerOrWaitFired = true)
// once every period until Stop.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TimerImpl
{
	private TraceQueueImpl* m_pTraceQueueImpl;
	private uint m_dueTimeInMilliseconds;
	private uint m_periodInMilliseconds;
	private IntPtr m_hOnTimer;
	private IntPtr m_hWorker;

	public static TimerImpl* Create(TraceQueueImpl* traceQueueImpl, uint dueTimeInMilliseconds, uint periodInMilliseconds, IntPtr onTimerHandle)
	{
		TimerImpl* impl = (TimerImpl*)Module1.@new((ulong)sizeof(TimerImpl));
		impl->m_pTraceQueueImpl = traceQueueImpl;
		impl->m_dueTimeInMilliseconds = dueTimeInMilliseconds;
		impl->m_periodInMilliseconds = periodInMilliseconds;
		impl->m_hOnTimer = onTimerHandle;
		return impl;
	}

	/// <summary>Starts the timer; false when it already runs or has no callback.</summary>
	public bool Start()
	{
		if (m_hWorker != IntPtr.Zero || m_hOnTimer == IntPtr.Zero)
		{
			return false;
		}
		Delegate onTimer = GCHandle.FromIntPtr(m_hOnTimer).Target as Delegate;
		Worker worker = new Worker(onTimer, m_dueTimeInMilliseconds, m_periodInMilliseconds, m_pTraceQueueImpl);
		m_hWorker = GCHandle.ToIntPtr(GCHandle.Alloc(worker));
		worker.Start();
		return true;
	}

	/// <summary>Stops the timer; no callback runs after it returns (unless called from the callback itself).</summary>
	public void Stop()
	{
		if (m_hWorker == IntPtr.Zero)
		{
			return;
		}
		GCHandle handle = GCHandle.FromIntPtr(m_hWorker);
		m_hWorker = IntPtr.Zero;
		((Worker)handle.Target).Stop();
		handle.Free();
	}

	private sealed class Worker
	{
		private readonly Delegate _onTimer;
		private readonly uint _due;
		private readonly uint _period;
		private readonly TraceQueueImpl* _trace;
		private readonly ManualResetEvent _stop = new ManualResetEvent(false);
		private Thread _thread;

		public Worker(Delegate onTimer, uint due, uint period, TraceQueueImpl* trace)
		{
			_onTimer = onTimer;
			_due = due;
			_period = period;
			_trace = trace;
		}

		public void Start()
		{
			_thread = new Thread(Run) { IsBackground = true, Name = "TimerImpl", Priority = ThreadPriority.AboveNormal };
			_thread.Start();
		}

		public void Stop()
		{
			_stop.Set();
			if (_thread != null && _thread != Thread.CurrentThread)
			{
				_thread.Join();
			}
		}

		private void Run()
		{
			Stopwatch clock = Stopwatch.StartNew();
			long next = _due;
			while (true)
			{
				long wait = next - clock.ElapsedMilliseconds;
				if (_stop.WaitOne(wait > 0 ? (int)wait : 0))
				{
					return;
				}
				try
				{
					_onTimer.DynamicInvoke(true);
				}
				catch (Exception ex)
				{
					if (_trace != null)
					{
						_trace->Trace(1, "TimerImpl callback failed: " + (ex.InnerException ?? ex).Message);
					}
				}
				if (_period == 0)
				{
					return;
				}
				next += _period;
				// A callback that overran several periods does not cause a burst of catch-up calls.
				if (next < clock.ElapsedMilliseconds)
				{
					next = clock.ElapsedMilliseconds;
				}
			}
		}
	}
}
