using System;
using System.Linq;
using NLog;
using NLog.Targets;

namespace LannoDor.Logging
{
	/// <summary>
	/// A named logger that writes through NLog, set up once by LoggerConfig.
	/// </summary>
	public class Logger : ILogger
	{
		private readonly NLog.Logger _logger;

		public Logger(string name)
		{
			LoggerConfig.InitIfNecessary();
			_logger = LogManager.GetLogger(name);
		}

		/// <summary>
		/// The fixed path that LoggerConfig found, else the first file target's path rendered now.
		/// </summary>
		public string GetLogFilePath()
		{
			if (LoggerConfig.LogFilePath != null)
			{
				return LoggerConfig.LogFilePath;
			}

			var fileTarget = LogManager.Configuration?.AllTargets.OfType<FileTarget>().FirstOrDefault();
			return fileTarget?.FileName.Render(LogEventInfo.CreateNullEvent());
		}

		public void Log(LogLevel level, string message, params object[] args)
			=> _logger.Log(ToNLogLevel(level), message, args);

		public void Log(LogLevel level, Exception e, string message, params object[] args)
			=> _logger.Log(ToNLogLevel(level), e, message, args);

		private static NLog.LogLevel ToNLogLevel(LogLevel level) => NLog.LogLevel.FromOrdinal((int)level);
	}
}
