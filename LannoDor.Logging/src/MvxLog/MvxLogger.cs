/*
 * Adapts Microsoft.Extensions.Logging calls to the project's Logger: each instance wraps one named
 * Logger, builds the text with the caller's formatter, maps the level onto the project's LogLevel
 * and forwards it. Scopes and level checks are no-ops: every level reports enabled, and BeginScope
 * hands back the instance itself, whose Dispose does nothing.
 */
using System;
using Microsoft.Extensions.Logging;

namespace LannoDor.Logging.MvxLog
{
	// Avoid advanced logging features by using hardcoded methods (reflection would for example also need log categories).
	class MvxLogger : Microsoft.Extensions.Logging.ILogger, IDisposable
	{
		private Logger _logger;

		public MvxLogger(string name)
		{
			_logger = new Logger(name);
		}

		public IDisposable BeginScope<TState>(TState state)
		{
			return this;
		}

		public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
		{
			return true;
		}

		public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception,
			Func<TState, Exception, string> formatter)
		{
			// The formatter produces the final text, so state itself is never forwarded.
			var message = formatter(state, exception);
			if (exception == null)
			{
				_logger.Log(ConvertLogLevel(logLevel), message);
			}
			else
			{
				_logger.Log(ConvertLogLevel(logLevel), exception, message);
			}
		}

		public void Dispose()
		{
		}

		private LogLevel ConvertLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
		{
			switch (logLevel)
			{
				case Microsoft.Extensions.Logging.LogLevel.Trace:
					return LogLevel.Trace;
				case Microsoft.Extensions.Logging.LogLevel.Debug:
					return LogLevel.Debug;
				case Microsoft.Extensions.Logging.LogLevel.Information:
					return LogLevel.Info;
				case Microsoft.Extensions.Logging.LogLevel.Warning:
					return LogLevel.Warn;
				case Microsoft.Extensions.Logging.LogLevel.Error:
					return LogLevel.Error;
				case Microsoft.Extensions.Logging.LogLevel.Critical:
					return LogLevel.Fatal;
			}

			// LogLevel.None and any value outside the six cases fall through to Trace.
			return LogLevel.Trace;
		}
	}
}
