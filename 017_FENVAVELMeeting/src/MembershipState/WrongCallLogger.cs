/*
 * Logs a warning that names the calling member, filled in by CallerMemberName, when a state is
 * asked for an action it does not support.
 */
using System.Runtime.CompilerServices;
using FENVAVEL.Logging;

namespace FENVAVEL.Meeting.MembershipState
{
    public class WrongCallLogger
    {
        private readonly TraceQueue _log;

        public WrongCallLogger(TraceQueue log)
        {
            _log = log;
        }

        public void LogWrongCall([CallerMemberName]string methodName = "")
        {
            _log.Warn("Attempted to invoke '{0}', but this state doesn't support that action.", methodName);
        }
    }
}
