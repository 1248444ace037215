/*
 * Declares a startable, stoppable worker that raises Alive and Stopped events.
 */
using System;

namespace ConejoCore
{
	public interface IJalveraWorkerThread
	{
		event Action Alive;

		event Action Stopped;

		bool HasCompletedAnyWork { get; }

		void Start();

		void Stop();

		void ForceStop();
	}
}
