/*
 * Queues trace messages from any thread and delivers them on one background thread to the
 * System.Diagnostics trace listeners, to TracePosted subscribers and to the Windows event log. A
 * static constructor creates a default instance in currentQueue, and the static Trace and TraceIf
 * methods forward to it. Every Write and WriteIf overload ends in the seven-argument WriteIf,
 * which filters by level, may capture a stack trace, appends the event under lockObject and
 * signals processEvent. The worker thread waits on that signal and drains the list oldest first.
 * Close stops the loop, wakes the worker and clears the shared static state, so later static Trace
 * calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Collections;


namespace Calrevel.Diagnostics
{
	/// <summary>
	/// Supports tracing messages to the trace listeners, subscribed handlers and the event log.
	/// </summary>
    [DebuggerStepThrough]
    internal class TraceQueue
	{

		/// <summary>
		/// Posted whenever a new trace message has been posted.
		/// </summary>
		public static event TracingEventHandler TracePosted;
		/// <summary>
		/// Posted whenever the trace filter has been changed.
		/// </summary>
		public static event EventHandler TraceFilterChanged;

		/// <summary>
		/// When true, every message captures a stack trace and any given Sender is dropped, so
		/// TracingEvent.Source is worked out from stack frames.
		/// </summary>
		private bool forceStackTrace;

		/// <summary>
		/// A message passes only if its level is less than or equal to this value, so the numeric
		/// order of TracingLevel decides which levels are admitted; None turns all tracing off.
		/// </summary>
		private TracingLevel traceFilter = TracingLevel.Success;
		/// <summary>
		/// First-in, first-out list shared by the posting threads and the worker, always accessed
		/// under lockObject when items are added or removed; it is null after Close, which makes
		/// WriteIf return at once.
		/// </summary>
		private List<TracingEvent> eventQueue = new List<TracingEvent>();
		/// <summary>
		/// Auto-reset, so one Set releases a single WaitOne; several posts before the worker wakes
		/// collapse into one wake, and processQueue then drains everything queued.
		/// </summary>
		private AutoResetEvent processEvent = new AutoResetEvent(false);
		private Thread thread;
		private static TraceQueue currentQueue;

		protected bool running = false;
		/// <summary>
		/// Starts true without the source check that the WriteToEventLog setter performs; write
		/// failures are swallowed in processQueue.
		/// </summary>
		protected static bool writeToEventLog = true;
		/// <summary>
		/// Used both as the event source name and as the log name in ensureEventSourceExists.
		/// </summary>
		protected static string eventLogSource = "Ixrinix Licensing";
		protected object lockObject = new object();

		/// <summary>
		/// The worker is a background thread, so it does not keep the process alive, and it runs
		/// below normal priority so tracing yields to real work.
		/// </summary>
		public TraceQueue()
		{
			running = true;
			thread = new Thread(new ThreadStart(this.threadProc));
			thread.Name = "Event Processor";
			thread.IsBackground = true;
			thread.Priority = ThreadPriority.BelowNormal;
			thread.Start();
		}

		~TraceQueue()
		{
			Close();
		}

		/// <summary>
		/// Runs once on first use of the type, so the static Trace methods have a queue to target
		/// without setup.
		/// </summary>
		static TraceQueue()
		{
			currentQueue = new TraceQueue();
		}

		/// <summary>
		/// Gets or sets the current trace filter.
		/// </summary>
		/// <value></value>
		public TracingLevel TraceFilter
		{
			get { return this.traceFilter; }
			set
			{
				// The event fires only on a real change and is raised synchronously on the
				// caller's thread, with this instance as sender even though the event is static.
				if (this.traceFilter != value)
				{
					this.traceFilter = value;
					if (TraceFilterChanged != null)
						TraceFilterChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Get or sets whether to always fill in the stack trace. This will increase the performance hit of this
		/// component, but will guarantee that the sender of the log entry is accurately specified. When this is false,
		/// messages where the sender is specified will show the sender as the specified object's type.
		/// </summary>
		/// <value></value>
		public bool ForceStackTrace
		{
			get { return forceStackTrace; }
			set
			{ 
				forceStackTrace = value; 
			}
		}

		/// <summary>
		/// Gets or sets whether events will be written to the event log.
		/// </summary>
		/// <value></value>
		static public bool WriteToEventLog
		{
			get { return writeToEventLog; }
			set
			{
				// Enabling takes effect only if the source exists or can be created; on failure
				// ensureEventSourceExists itself sets writeToEventLog to false.
				if(value)
				{
					if (ensureEventSourceExists())
						writeToEventLog = value;
				}
				else
					writeToEventLog = false;
			}
		}

		/// <summary>
		/// Closes this trace queue, posting pending events before terminating its thread.
		/// </summary>
		public void Close()
		{
			// Clearing running before the Set means the woken worker leaves its loop instead of
			// waiting again.
			running = false;
			if (thread != null && processEvent != null)
			{
				processEvent.Set();
				// Waits at most 10 × 1000 = 10,000 ms; if the worker has not finished by then,
				// Close carries on anyway.
				thread.Join(10 * 1000);
				this.thread = null;
			}

			// Drops all subscribers of the static event and clears currentQueue, whichever
			// instance was current, so static Trace calls become no-ops until CurrentQueue is
			// assigned again.
			TracePosted = null;
			currentQueue = null;
			eventQueue = null;
		}

		/// <summary>
		/// Gets or sets the current TraceQueue instance to which trace messages are directed.
		/// </summary>
		static public TraceQueue CurrentQueue
		{
			get { return currentQueue; }
			// Assigning a new queue does not close the previous one; its worker thread keeps
			// running.
			set { currentQueue = value; }
		}

		#region Writes and traces

		/// <summary>
		/// These overloads pass Condition true, Category and EventId 0, Data null and Sender null,
		/// so a stack trace is always captured for them.
		/// </summary>
		public void Write(string Message)
		{
			this.WriteIf(true,  Message, TracingLevel.Information, 0, 0, null);
		}
		public void Write(string Message, TracingLevel Level)
		{
			this.WriteIf(true,  Message, Level, 0, 0, null);
		}
		public void Write(string Message, TracingLevel Level, short Category)
		{
			this.WriteIf(true, Message, Level, Category, 0, null);
		}
		public void Write(string Message, TracingLevel Level, short Category, int EventId)
		{
			this.WriteIf(true, Message, Level, Category, EventId, null);
		}
		public void Write(string Message, TracingLevel Level, short Category, int EventId, byte[] Data)
		{
			this.WriteIf(true,  Message, Level, Category, EventId, Data);
		}

		public void WriteIf(bool Condition, string Message)
		{
			this.WriteIf(Condition, Message, TracingLevel.Information, 0, 0, null, null);
		}
		public void WriteIf(bool Condition, string Message, TracingLevel Level)
		{
			this.WriteIf(Condition, Message, Level, 0, 0, null, null);
		}
		public void WriteIf(bool Condition, string Message, TracingLevel Level, short Category)
		{
			this.WriteIf(Condition, Message, Level, Category, 0, null);
		}
		public void WriteIf(bool Condition, string Message, TracingLevel Level, short Category, int EventId)
		{
			this.WriteIf(Condition, Message, Level, Category, EventId, null);
		}
		public void WriteIf(bool Condition, string Message, TracingLevel Level, short Category, int EventId, byte[] Data)
		{
			this.WriteIf(Condition, Message, Level, Category, EventId, Data, null);
		}
		public void WriteIf(bool Condition, string Message, TracingLevel Level, short Category, int EventId, byte[] Data, object Sender)
		{
			if (eventQueue == null)
				return;

			// Example: with the filter at Success, a message goes through only if its Level value
			// is less than or equal to Success, and Condition false drops it no matter what its
			// level is.
			if(Condition == true && this.traceFilter != TracingLevel.None && Level <= this.traceFilter)
			{
				//Generate a stack trace if desired.
				StackTrace stack = null;
				if(Sender == null || forceStackTrace)
				{
					// Skipping one frame leaves out this WriteIf; the forwarding overloads and
					// static Trace frames that remain are skipped later by TracingEvent.Source,
					// because they belong to TraceQueue.
					stack = new StackTrace(1, true);
					Sender = null;
				}

				//Lock the object and add the event in memory
				TracingEvent ev = new TracingEvent(Message, Level, Category, EventId, Data, stack, Sender);
				// The worker removes items concurrently, so the add must hold the same lock.
				lock(this.lockObject)
				{
					this.eventQueue.Add(ev);
				}

				//Signal the event processing thread that there's new information available.
				this.processEvent.Set();
			}
		}
		public static void Trace(string Message)
		{
			if(currentQueue != null)
				currentQueue.WriteIf(true, Message, TracingLevel.Information, 0, 0, null, null);
		}
		public static void Trace(string Message, TracingLevel Level)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(true, Message, Level, 0, 0, null, null);
		}
		public static void Trace(string Message, TracingLevel Level, Object Sender)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(true, Message, Level, 0, 0, null, Sender);
		}
		public static void Trace(string Message, TracingLevel Level, short Category)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(true, Message, Level, Category, 0, null, null);
		}
		public static void Trace(string Message, TracingLevel Level, short Category, int EventId)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(true, Message, Level, Category, EventId, null, null);
		}
		public static void Trace(string Message, TracingLevel Level, short Category, int EventId, byte[] Data)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(true, Message, Level, Category, EventId, Data, null);
		}
		public static void Trace(string Message, TracingLevel Level, short Category, int EventId, byte[] Data, object Sender)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(true, Message, Level, Category, EventId, Data, Sender);
		}

		public static void TraceIf(bool Condition, string Message)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(Condition, Message, TracingLevel.Information, 0, 0, null, null);
		}
		public static void TraceIf(bool Condition, string Message, TracingLevel Level)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(Condition, Message, Level, 0, 0, null, null);
		}
		public static void TraceIf(bool Condition, string Message, TracingLevel Level, object Sender)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(Condition, Message, Level, 0, 0, null, Sender);
		}
		/// <summary>
		/// Goes through the four-argument instance overload, which supplies EventId 0 and null Data
		/// and Sender.
		/// </summary>
		public static void TraceIf(bool Condition, string Message, TracingLevel Level, short Category)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(Condition, Message, Level, Category);
		}
		public static void TraceIf(bool Condition, string Message, TracingLevel Level, short Category, int EventId)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(Condition, Message, Level, Category, EventId);
		}
		public static void TraceIf(bool Condition, string Message, TracingLevel Level, short Category, int EventId, byte[] Data)
		{
			if (currentQueue != null)
				currentQueue.WriteIf(Condition, Message, Level, Category, EventId, Data);
		}

		#endregion Writes and traces

		private void threadProc()
		{
			while(running)
			{
				// WaitOne blocks with no timeout; running is checked again after waking so a wake
				// from Close does not start another pass.
				if(this.processEvent.WaitOne() && this.running)
					processQueue();
			}
		}
		/// <summary>
		/// Takes one event at a time under the lock and delivers it outside the lock, so slow
		/// listeners or handlers do not block posting threads.
		/// </summary>
		private void processQueue()
		{
            if (eventQueue != null)
            {
                try
                {
                    while (eventQueue.Count > 0)
                    {
                        TracingEvent ev = null;

                        //Lock the object and extract the pending event
                        lock (this.lockObject)
                        {
                            ev = eventQueue[0];
                            eventQueue.RemoveAt(0);
                        }

                        if (ev != null)
                        {
                            //Append to the debug & trace pool.
                            try
                            {
                                // WriteLine(object) uses TracingEvent.ToString, giving
                                // Level:Category:EventId:Source:Message.
                                System.Diagnostics.Trace.WriteLine(ev);
                            }
                            catch { }

                            //Signal any event delegates.
                            try
                            {
                                // Handlers run on the worker thread, not on the thread that posted
                                // the message; each sink has its own try/catch so a failure in one
                                // does not skip the others.
                                if (TracePosted != null)
                                    TracePosted(this, ev);
                            }
                            catch { }

                            // Log to the event log
                            try
                            {
                                if (writeToEventLog)
                                {
                                    // Map the trace level to an event log entry type
                                    TracingLevel level = ev.Level;
                                    // Any level not listed below stays a Warning entry.
                                    EventLogEntryType type = EventLogEntryType.Warning;
                                    if (level == TracingLevel.Error)
                                        type = EventLogEntryType.Error;
                                    else if (level == TracingLevel.Failure)
                                        type = EventLogEntryType.FailureAudit;
                                    else if (level == TracingLevel.Information)
                                        type = EventLogEntryType.Information;
                                    else if (level == TracingLevel.Success)
                                        type = EventLogEntryType.SuccessAudit;
                                    else if (level == TracingLevel.Warning)
                                        type = EventLogEntryType.Warning;

                                    // Formulate a message
                                    string message = string.Format("Sender:\r\n{0}\r\n\r\nMessage:\r\n{1}\r\n\r\nStack Trace:\r\n{2}", ev.Source, ev.Message, ev.Stack);

                                    // Each entry holds the sender, the message and the stack trace
                                    // in three labelled blocks separated by blank lines.
                                    EventLog.WriteEntry(eventLogSource, message, type);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
		}

		/// <summary>
		/// Returns true if a log with the source's name already exists or one is created; any
		/// exception disables event-log writing and returns false.
		/// </summary>
		protected static bool ensureEventSourceExists()
		{
			try
			{
				if (!EventLog.Exists(eventLogSource))
				{
					// Registers the source in a new log of the same name, then sets that log to
					// overwrite old entries as needed with a size cap of 10 × 1024 KB = 10 MB.
					EventLog.CreateEventSource(eventLogSource, eventLogSource);
					EventLog log = new EventLog(eventLogSource);
					if (log != null)
					{
                        log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
                        log.MaximumKilobytes = 10 * 1024; 
					}
				}
				return true;
			}
			catch { writeToEventLog = false;  return false; }
		}


	}
}
