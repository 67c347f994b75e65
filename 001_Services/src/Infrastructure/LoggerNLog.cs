/* ILog through NLog: each logger writes to one file, by default DraleRel.log in the product's
   logs folder (FileUtils.GetLogsFolder); ConfigLogger points it at another file (a bare name goes
   into the logs folder) and sets the lowest level written (0 = trace ... 5 = fatal). */
using System;
using System.Collections.Concurrent;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;
using Services.Definitions;
using Services.Interfaces;
using Services.Settings;

namespace Services.Infrastructure
{
    public class LoggerNLog : ILog
    {
        private static readonly ConcurrentDictionary<string, LogFactory> Factories = new ConcurrentDictionary<string, LogFactory>(StringComparer.OrdinalIgnoreCase);

        private Logger _logger;

        private bool _isLogReportsEnabled = ReadLogReportsSetting();

        /// <summary>The "log reports" setting of the product; off, the logger writes nothing.</summary>
        public bool IsLogReportsEnabled
        {
            get { return _isLogReportsEnabled; }
            set
            {
                _isLogReportsEnabled = value;
                ProductKey.Write(LogReportsValue, ProductKey.FromBool(value));
            }
        }

        public const string LogReportsValue = "IsLogReportsEnabled";

        private static bool ReadLogReportsSetting()
        {
            try { return ProductKey.ToBool(ProductKey.Read(LogReportsValue), true); }
            catch (Exception) { return true; }
        }

        public LoggerNLog(String fileName = null, int level = 0, bool deleteOnStartup = false, bool useAbsolutePath = false)
        {
            ConfigLogger(fileName ?? Constants.FennoLinAppName + ".log", level, deleteOnStartup, useAbsolutePath);
        }

        public static string LogsFolder
        {
            get { return Utils.FileUtils.GetLogsFolder(); }
        }

        public void ConfigLogger(String fileName, int level, bool deleteOnStartup, bool useAbsolutePath)
        {
            string path = useAbsolutePath ? fileName : Path.Combine(LogsFolder, fileName);
            var minLevel = LogLevel.FromOrdinal(Math.Max(0, Math.Min(level, LogLevel.Off.Ordinal)));
            string key = Path.GetFullPath(path) + "|" + minLevel.Ordinal;
            var factory = Factories.GetOrAdd(key, _ => CreateFactory(path, minLevel, deleteOnStartup));
            _logger = factory.GetLogger(Constants.FennoLinAppName);
        }

        private static LogFactory CreateFactory(string path, LogLevel minLevel, bool deleteOnStartup)
        {
            var target = new FileTarget("file")
            {
                FileName = path,
                Layout = "${longdate} ${level:uppercase=true} [${threadid}] ${message}${onexception:${newline}${exception:format=tostring}}",
                DeleteOldFileOnStartup = deleteOnStartup,
                CreateDirs = true,
                KeepFileOpen = false,
                Encoding = System.Text.Encoding.UTF8
            };
            var config = new LoggingConfiguration();
            config.AddTarget(target);
            config.AddRule(minLevel, LogLevel.Fatal, target);
            return new LogFactory(config);
        }

        private void Write(LogLevel level, String message, Exception exception, object[] args)
        {
            if (!IsLogReportsEnabled || _logger == null)
                return;
            var info = args != null && args.Length > 0
                ? new LogEventInfo(level, _logger.Name, null, message, args, exception)
                : new LogEventInfo(level, _logger.Name, message) { Exception = exception };
            _logger.Log(info);
            _logger.Factory.Flush();
        }

        public void Fatal(String message) { Write(LogLevel.Fatal, message, null, null); }

        public void Fatal(String message, Exception exception, params object[] args) { Write(LogLevel.Fatal, message, exception, args); }

        public void Error(String message) { Write(LogLevel.Error, message, null, null); }

        public void Error(String message, Exception exception, params object[] args) { Write(LogLevel.Error, message, exception, args); }

        public void Warn(String message) { Write(LogLevel.Warn, message, null, null); }

        public void Warning(String message, Exception exception = null) { Write(LogLevel.Warn, message, exception, null); }

        public void Info(String message) { Write(LogLevel.Info, message, null, null); }

        public void Debug(String message) { Write(LogLevel.Debug, message, null, null); }

        public void Trace(String message) { Write(LogLevel.Trace, message, null, null); }

        public void Trace(String message, Exception exception, params object[] args) { Write(LogLevel.Trace, message, exception, args); }
    }
}
