/*
 * Declares tracing severity levels as separate single-bit values, with zero meaning off, plus a
 * handler delegate for tracing events.
 */
using System;

namespace Calrevel.Diagnostics
{
	[Serializable]
	internal enum TracingLevel
	{
		Warning = 0x0004,
		Information = 0x0008,
		Off = 0x0000,
		None = Off,
		Error = 0x0001,
		Failure = 0x0002,
		Success = 0x0010
	}

	internal delegate void TracingEventHandler(object sender, TracingEvent e);
}
