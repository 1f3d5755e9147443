/*
 * Contract for named loggers that write leveled messages, optionally with an exception.
 */
using System;

namespace LannoDor.Logging
{
	public interface ILogger
	{
		string GetLogFilePath();

		void Log(LogLevel level, string message, params object[] args);

		void Log(LogLevel level, Exception e, string message, params object[] args);
	}
}
