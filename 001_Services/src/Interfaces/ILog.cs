/*
 * A logging contract with levels from Fatal down to Trace. ConfigLogger sets the file, level,
 * startup deletion and path handling, and IsLogReportsEnabled is a switch callers can both read
 * and set.
 */
using System;

namespace Services.Interfaces
{
	public interface ILog
	{
		bool IsLogReportsEnabled { get; set; }
		void ConfigLogger(String fileName, int level, bool deleteOnStartup, bool useAbsolutePath);
		void Fatal(String message);
		void Fatal(String message, Exception exception, params object[] args);
		void Error(String message);
		void Error(String message, Exception exception, params object[] args);
		void Warn(String message);
		/// <summary>
		/// Unlike the Fatal and Error overloads, the exception here is optional and there are no
		/// format arguments.
		/// </summary>
		void Warning(String message, Exception exception = null);
		void Info(String message);
		void Debug(String message);
		void Trace(String message);
		void Trace(String message, Exception exception, params object[] args);
	}
}
