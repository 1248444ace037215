/*
 * Declares the logging contract: six severities from Trace to Fatal, each with a
 * template-and-arguments method and an overload that also takes an exception, plus one enabled
 * flag per severity.
 */
using System;

namespace FENVAVEL.Logging
{
	public interface ILogger
	{
		void Trace(string message, params object[] args);
		void Trace(Exception ex, string message, params object[] args);
		void Debug(string message, params object[] args);
		void Debug(Exception ex, string message, params object[] args);
		void Info(string message, params object[] args);
		void Info(Exception ex, string message, params object[] args);
		void Warn(string message, params object[] args);
		void Warn(Exception ex, string message, params object[] args);
		void Error(string message, params object[] args);
		void Error(Exception ex, string message, params object[] args);
		void Fatal(string message, params object[] args);
		void Fatal(Exception ex, string message, params object[] args);

		/// <summary>
		/// Implementations report whether that severity is currently written.
		/// </summary>
		bool IsTraceEnabled { get; }

		bool IsDebugEnabled { get; }

		bool IsInfoEnabled { get; }

		bool IsWarnEnabled { get; }

		bool IsErrorEnabled { get; }

		bool IsFatalEnabled { get; }
	}
}
