/*
 * Six severities numbered from Fatal, the most severe, to Trace, the most verbose.
 */
namespace FENVAVEL.Logging
{
	public enum LogLevel
	{
		Fatal,
		Error,
		Warn,
		Info,
		Debug,
		Trace
	}
}
