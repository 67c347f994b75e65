/* An ILog that writes nothing, for callers that run without a log. */
using System;
using Services.Interfaces;

namespace Services.Infrastructure
{
    public class LoggerNoLog : ILog
    {
        public bool IsLogReportsEnabled { get; set; }

        public void ConfigLogger(String fileName, int level, bool deleteOnStartup, bool useAbsolutePath) { }

        public void Fatal(String message) { }

        public void Fatal(String message, Exception exception, params object[] args) { }

        public void Error(String message) { }

        public void Error(String message, Exception exception, params object[] args) { }

        public void Warn(String message) { }

        public void Warning(String message, Exception exception = null) { }

        public void Info(String message) { }

        public void Debug(String message) { }

        public void Trace(String message) { }

        public void Trace(String message, Exception exception, params object[] args) { }
    }
}
