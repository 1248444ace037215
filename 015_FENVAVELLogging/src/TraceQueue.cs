/*
 * Wraps NLog behind the ILogger contract and adds process-wide notification events. Each instance
 * holds one NLog logger named by a string or a type name. Every level method funnels into the
 * private Log, which builds an event with the message as a template and the arguments as
 * parameters, writes it, swallows any failure, and then raises ExceptionLogged if an exception
 * came with it. The static TraceOld shims write through a shared logger, mapping TracingLevel onto
 * NLog levels. The static LogLevel setter rewrites the enabled levels of every configured rule at
 * run time.
 */
using System;
using System.Diagnostics;
using NLog;
using NLog.Config;



namespace FENVAVEL.Logging
{
	public class TraceQueue : ILogger
	{
		#region static methodes

		#region shims for legacy methods
		/// <summary>
		/// Shared by all TraceOld overloads, so their output carries the logger name Static.
		/// </summary>
		static readonly Logger StaticLogger = LogManager.GetLogger("Static");

		/// <summary>
		/// Logs msg as a template with args as parameters, then raises UnknownMessageLogged with
		/// the unformatted template; the event fires even if writing failed.
		/// </summary>
		public static void TraceOld(object sender, TracingLevel level, string msg, params object[] args)
		{
			try
			{
				var logEventInfo = new LogEventInfo(GetNLogLevel(level), StaticLogger.Name, msg);
				logEventInfo.Parameters = args;
				// Passing TraceQueue as the wrapper type lets NLog skip its frames when finding
				// the call site, so the caller's location is reported.
				StaticLogger.Log(typeof(TraceQueue), logEventInfo);
			}
			catch (Exception)
			{ }
            OnUnknownMessageLogged(msg);
		}

		/// <summary>
		/// Logs only the exception, with an empty message and Warning by default, then raises
		/// ExceptionLogged.
		/// </summary>
		public static void TraceOld(Exception ex, TracingLevel level = TracingLevel.Warning, object sender = null)
		{
			try
			{
				LogEventInfo logEventInfo = new LogEventInfo(GetNLogLevel(level), StaticLogger.Name, string.Empty);
				logEventInfo.Exception = ex;
                StaticLogger.Log(typeof(TraceQueue), logEventInfo);
			}
			catch (Exception)
			{ }
            OnExceptionLogged(ex);
		}

		public static void TraceOld(Exception ex, TracingLevel level, string msg, params object[] args)
		{
			try
			{
				// A null message is replaced by an empty one for NLog, but the raw msg still goes
				// to UnknownMessageLogged when no exception is given.
				var logEventInfo = new LogEventInfo(GetNLogLevel(level), StaticLogger.Name, msg ?? string.Empty);
				logEventInfo.Parameters = args;
				logEventInfo.Exception = ex;
				StaticLogger.Log(typeof(TraceQueue), logEventInfo);
			}
			catch (Exception)
			{ }
			if (ex != null)
			{
				OnExceptionLogged(ex);
			}
			else
			{
				OnUnknownMessageLogged(msg);
			}
		}

		/// <summary>
		/// Writes the message alone at the mapped level, Information by default, then raises
		/// UnknownMessageLogged.
		/// </summary>
		public static void TraceOld(string message, TracingLevel level = TracingLevel.Information, object sender = null, short category = 0, int eventId = 0, byte[] data = null, StackTrace stack = null, string machineName = null)
		{
			try
			{
				var logEventInfo = new LogEventInfo(GetNLogLevel(level), StaticLogger.Name, message);
				StaticLogger.Log(typeof(TraceQueue), logEventInfo);
			}
			catch (Exception)
			{ }
            OnUnknownMessageLogged(message);
		}
		#endregion

		#region helpers

        /// <summary>
        /// Static, so they fire for every instance and every TraceOld call. Fatal and Error raise
        /// their events with formatted text. ExceptionLogged comes from Log and the
        /// exception-taking TraceOld overloads. UnknownMessageLogged comes from TraceOld calls
        /// without an exception.
        /// </summary>
        public static event Action<string> FatalMessageLogged;
        public static event Action<Exception> ExceptionLogged;
        public static event Action<string> UnknownMessageLogged;
        public static event Action<string> ErrorMessageLogged;

        /// <summary>
        /// Each raiser checks for subscribers first, since an event with no handlers is null.
        /// </summary>
        private static void OnFatalMessageLogged(string message)
        {
            if (FatalMessageLogged != null)
                FatalMessageLogged(message);
        }

        private static void OnExceptionLogged(Exception ex)
        {
            if (ExceptionLogged != null)
                ExceptionLogged(ex);
        }

        private static void OnUnknownMessageLogged(string message)
        {
            if (UnknownMessageLogged != null)
                UnknownMessageLogged(message);
        }

        private static void OnErrorMessageLogged(string message)
        {
            if (ErrorMessageLogged != null)
                ErrorMessageLogged(message);
        }


        /// <summary>
        /// Feeds the LogLevel setter; from Error through Engineering it matches GetNLogLevel, so
        /// Error enables only Fatal and Engineering enables everything.
        /// </summary>
        public static void SetLogLevel(TracingLevel level)
		{
            switch (level)
            {
                case TracingLevel.Off:
                    TraceQueue.LogLevel = LogLevel.Error;
                    break;
                case TracingLevel.Error:
                    TraceQueue.LogLevel = LogLevel.Fatal;
                    break;
                case TracingLevel.Failure:
                    TraceQueue.LogLevel = LogLevel.Error;
                    break;
                case TracingLevel.Warning:
                    TraceQueue.LogLevel = LogLevel.Warn;
                    break;
                case TracingLevel.Information:
                    TraceQueue.LogLevel = LogLevel.Info;
                    break;
                case TracingLevel.Success:
                    TraceQueue.LogLevel = LogLevel.Debug;
                    break;
                case TracingLevel.Engineering:
                    TraceQueue.LogLevel = LogLevel.Trace;
                    break;
                default:
                    TraceQueue.LogLevel = LogLevel.Error;
                    break;
            }
		}

		/// <summary>
		/// Aliases share values, so Critical or Fatal land on the Error case and become NLog Fatal;
		/// an unnamed value such as 3 falls to Warn.
		/// </summary>
		private static NLog.LogLevel GetNLogLevel(TracingLevel level)
		{
			switch(level)
			{
				case TracingLevel.Off:
					return NLog.LogLevel.Off;
				case TracingLevel.Error:
					return NLog.LogLevel.Fatal;
				case TracingLevel.Failure:
					return NLog.LogLevel.Error;
				case TracingLevel.Warning:
					return NLog.LogLevel.Warn;
				case TracingLevel.Information:
					return NLog.LogLevel.Info;
				case TracingLevel.Success:
					return NLog.LogLevel.Debug;
				case TracingLevel.Engineering:
					return NLog.LogLevel.Trace;
				default:
					return NLog.LogLevel.Warn;
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Flushes buffered output of every NLog target, not only this logger's.
		/// </summary>
		static public void Flush()
		{
			LogManager.Flush();
		}

		#region public methodes

		#region ctor
		public TraceQueue(string name)
		{
			_logger = LogManager.GetLogger(name);
		}

		/// <summary>
		/// Names the logger after the object's namespace-qualified runtime type; obj must not be
		/// null.
		/// </summary>
		public TraceQueue(object obj) : this(obj.GetType().ToString()) { }

		public TraceQueue(Type type) : this(type.ToString()) { }
		#endregion

		/// <summary>
		/// Write-only. For the chosen level it enables that level and every more severe one on each
		/// rule of the current configuration, and disables the rest: for Warn, Fatal, Error and
		/// Warn are on, while Info, Debug and Trace are off.
		/// </summary>
		public static LogLevel LogLevel
		{
			set
			{
				foreach (var loggingRule in LogManager.Configuration.LoggingRules)
				{
					switch (value)
					{
						case LogLevel.Fatal:
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Error);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Warn);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Info);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Debug);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Trace);
							break;
						case LogLevel.Error:
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Error);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Warn);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Info);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Debug);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Trace);
							break;
						case LogLevel.Warn:
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Error);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Warn);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Info);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Debug);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Trace);
							break;
						case LogLevel.Info:
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Error);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Warn);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Info);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Debug);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Trace);
							break;
						case LogLevel.Debug:
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Error);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Warn);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Info);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Debug);
								loggingRule.DisableLoggingForLevel(NLog.LogLevel.Trace);
							break;
						case LogLevel.Trace:
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Error);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Warn);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Info);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Debug);
								loggingRule.EnableLoggingForLevel(NLog.LogLevel.Trace);
							break;
					}
				}
				// Existing loggers, including _logger and StaticLogger, keep their enabled levels
				// until reconfigured, so without this they would not see the change.
				LogManager.ReconfigExistingLoggers();
			}
		}

		/// <summary>
		/// Maps the level, e.g. Failure becomes NLog Error, but goes straight to Log, so
		/// ErrorMessageLogged and FatalMessageLogged are not raised.
		/// </summary>
		public void Trace(TracingLevel level, string message, params object[] args)
		{
			Log(GetNLogLevel(level), null, message, args);
		}

		public void Trace(string message, params object[] args)
		{
			// null binds to the Exception overload, since an enum parameter cannot take null.
			Trace(null, message, args);
		}

		public void Trace(Exception ex, string message, params object[] args)
		{
			Log(NLog.LogLevel.Trace, ex, message, args);
		}

		public void Debug(string message, params object[] args)
		{
			Debug(null, message, args);
		}

		public void Debug(Exception ex, string message, params object[] args)
		{
			Log(NLog.LogLevel.Debug, ex, message, args);
		}

		public void DebugFormat(string message, params object[] args)
		{
			Debug(message, args);
		}

		/// <summary>
		/// The exception's message becomes the template; this raises ExceptionLogged but not
		/// ErrorMessageLogged, and ex must not be null.
		/// </summary>
		public void Log(Exception ex)
		{
			Log(NLog.LogLevel.Error, ex, ex.Message);
		}

		public void Info(string message, params object[] args)
		{
			Info(null, message, args);
		}

		public void Info(Exception ex, string message, params object[] args)
		{
			Log(NLog.LogLevel.Info, ex, message, args);
		}

		public void Warn(string message, params object[] args)
		{
			Warn(null, message, args);
		}

		public void Warn(Exception ex, string message, params object[] args)
		{
			Log(NLog.LogLevel.Warn, ex, message, args);
		}

		public void Error(string message, params object[] args)
		{
			Error(null, message, args);
		}

		public void Error(Exception ex, string message, params object[] args)
		{
			// With an exception, handlers see ExceptionLogged, raised inside Log, before
			// ErrorMessageLogged.
			Log(NLog.LogLevel.Error, ex, message, args);
            // When the message cannot be formatted with the args, the handler receives the
            // message text unformatted.
            OnErrorMessageLogged(FormatForHandler(message, args));
		}

		public void Fatal(string message, params object[] args)
		{
			Fatal(null, message, args);
		}

		public void Fatal(Exception ex, string message, params object[] args)
		{
			Log(NLog.LogLevel.Fatal, ex, message, args);
            OnFatalMessageLogged(FormatForHandler(message, args));
		}

		/// <summary>
		/// Example: "Disk {0} full" with "C" gives "Disk C full"; with no arguments string.Format
		/// throws FormatException and the raw template is returned.
		/// </summary>
		private static string FormatForHandler(string message, object[] args)
		{
			try
			{
				return string.Format(message, args);
			}
			catch (FormatException)
			{
				return message;
			}
		}

		private void Log(NLog.LogLevel level, Exception ex, string formattedMessage, params object[] args)
		{
			// Failures while building or writing the event are swallowed; the event raise below is
			// outside the try, so a handler that throws still reaches the caller.
			try
			{
				// The message stays a template; NLog substitutes the parameters when it renders
				// the event.
				LogEventInfo theEvent = new LogEventInfo(level, _logger.Name, formattedMessage);
                theEvent.Parameters = args;
                if (ex != null)
                {
                    theEvent.Exception = ex;
                }

                _logger.Log(typeof(TraceQueue), theEvent);									
			}
			catch
			{
			}

            if (ex != null)
            {
                OnExceptionLogged(ex);
            }
		}

		#endregion

		#region public properties

		/// <summary>
		/// These read _logger's current flags, which follow the LogLevel setter once existing
		/// loggers are reconfigured.
		/// </summary>
		public bool IsTraceEnabled { get { return _logger.IsTraceEnabled; } }

		public bool IsDebugEnabled { get { return _logger.IsDebugEnabled; } }

		public bool IsInfoEnabled { get { return _logger.IsInfoEnabled; } }

		public bool IsWarnEnabled { get { return _logger.IsWarnEnabled; } }

		public bool IsErrorEnabled { get { return _logger.IsErrorEnabled; } }

		public bool IsFatalEnabled { get { return _logger.IsFatalEnabled; } }

		#endregion

		#region private vars

		/// <summary>
		/// Set once by the constructor and used by every instance call.
		/// </summary>
		private readonly Logger _logger;

		#endregion
	}
}
