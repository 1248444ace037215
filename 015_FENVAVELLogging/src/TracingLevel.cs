namespace FENVAVEL.Logging
{
	/// <summary>
	/// An enumeration which defines the allowed tracing information output levels.
	/// </summary>
	[System.Serializable]
	public enum TracingLevel : int
	{
		/// <summary>
		/// No tracing information will be output.
		/// </summary>
		Off		= 0,
		/// <summary>
		/// Error tracing information will be output.
		/// </summary>
		Error		= 1,
		/// <summary>
		/// Failure tracing information will be output.
		/// </summary>
		Failure		= 2,
		/// <summary>
		/// Warning tracing information will be output.
		/// </summary>
		Warning	= 4,
		/// <summary>
		/// Information tracing information will be output.
		/// </summary>
		Information	= 8,
		/// <summary>
		/// Success tracing information will be output.
		/// </summary>
		Success		= 16,
		/// <summary>
		/// Engineering tracing information will be output (beware of large logs!).
		/// </summary>
		Engineering	= 32,

		// The other spellings callers use, each the same level as the name it stands beside.
		ERROR = Error, ERR = Error, Fatal = Error, FATAL = Error, Critical = Error,
		Major = Failure, MAJOR = Failure, High = Failure, HIGH = Failure,
		Warn = Warning, WARN = Warning, WARNING = Warning, MEDIUM = Warning, NormalDebugWarnings = Warning,
		Info = Information, INFO = Information, Low = Information, LOW = Information, MORE = Information,
		Debug = Success, DEBUG = Success, Debugging = Success, DIAG = Success, Flow = Success,
		Verbose = Engineering, VERBOSE = Engineering, Microtrace = Engineering, TRC_DEBUG9 = Engineering,
		DEBUG2 = Engineering, Debug3 = Engineering
	}
}
