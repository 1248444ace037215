using System;
using System.Collections.Generic;
using FENVAVEL.Logging;
using Xunit;

namespace Tests.Logging
{
    public class TraceQueueTests
    {
        [Fact]
        public void ErrorFatalAndExceptionRaiseTheirEvents()
        {
            var seen = new List<string>();
            var failure = new InvalidOperationException("disk gone");
            Action<string> onError = m => { if (m.Contains("unit 7")) seen.Add("error:" + m); };
            Action<string> onFatal = m => { if (m.Contains("unit 7")) seen.Add("fatal:" + m); };
            Action<Exception> onException = e => { if (e == failure) seen.Add("exception"); };
            TraceQueue.ErrorMessageLogged += onError;
            TraceQueue.FatalMessageLogged += onFatal;
            TraceQueue.ExceptionLogged += onException;
            try
            {
                var log = new TraceQueue(typeof(TraceQueueTests));
                log.Error("lost {0}", "unit 7");
                log.Fatal("stopped unit {0}", 7);
                log.Debug(failure, "while reading unit 7");
            }
            finally
            {
                TraceQueue.ErrorMessageLogged -= onError;
                TraceQueue.FatalMessageLogged -= onFatal;
                TraceQueue.ExceptionLogged -= onException;
            }
            Assert.Equal(new[] { "error:lost unit 7", "fatal:stopped unit 7", "exception" }, seen);
        }

        [Fact]
        public void LogLevelSwitchesTheConfiguredRules()
        {
            var log = new TraceQueue("Tests.Logging.Level");
            try
            {
                TraceQueue.LogLevel = LogLevel.Debug;
                Assert.True(log.IsDebugEnabled);
                TraceQueue.SetLogLevel(TracingLevel.Warning);
                Assert.False(log.IsInfoEnabled);
                Assert.True(log.IsWarnEnabled);
            }
            finally
            {
                TraceQueue.LogLevel = LogLevel.Warn;
            }
        }
    }
}
