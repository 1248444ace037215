using FENVAVEL.Logging;

namespace ValreTro.Net.Decode
{
    /// <summary>
    /// The Trace(level, message, args) form RtpDepacketizerBase calls on its TraceQueue, which
    /// has a method per level instead; levels map as in TraceQueue.TraceOld.
    /// </summary>
    internal static class TraceQueueExtensions
    {
        public static void Trace(this TraceQueue log, TracingLevel level, string message, params object[] args)
        {
            switch (level)
            {
                case TracingLevel.Off:
                    break;
                case TracingLevel.Error:
                    log.Fatal(message, args);
                    break;
                case TracingLevel.Failure:
                    log.Error(message, args);
                    break;
                case TracingLevel.Information:
                    log.Info(message, args);
                    break;
                case TracingLevel.Success:
                    log.Debug(message, args);
                    break;
                case TracingLevel.Engineering:
                    log.Trace(message, args);
                    break;
                default:
                    log.Warn(message, args);
                    break;
            }
        }
    }
}
