/*
 * Shorthand methods that fix the log level and forward the message, format arguments and optional
 * exception to one of the two ILogger.Log overloads, with a plain and an exception variant for
 * each level from Trace to Fatal.
 */
using System;

namespace LannoDor.Logging
{
	public static class LoggerExtensions
	{
		/// <summary>
		/// args is already an object array, so it is passed on as that same array rather than
		/// wrapped as a single params element.
		/// </summary>
		public static void Trace(this ILogger logger, string message, params object[] args)
			=> logger.Log(LogLevel.Trace, message, args);

		public static void Trace(this ILogger logger, Exception e, string message, params object[] args)
			=> logger.Log(LogLevel.Trace, e, message, args);

		public static void Debug(this ILogger logger, string message, params object[] args)
			=> logger.Log(LogLevel.Debug, message, args);

		public static void Debug(this ILogger logger, Exception e, string message, params object[] args)
			=> logger.Log(LogLevel.Debug, e, message, args);

		public static void Info(this ILogger logger, string message, params object[] args)
			=> logger.Log(LogLevel.Info, message, args);

		public static void Info(this ILogger logger, Exception e, string message, params object[] args)
			=> logger.Log(LogLevel.Info, e, message, args);

		public static void Warn(this ILogger logger, string message, params object[] args)
			=> logger.Log(LogLevel.Warn, message, args);

		public static void Warn(this ILogger logger, Exception e, string message, params object[] args)
			=> logger.Log(LogLevel.Warn, e, message, args);

		public static void Error(this ILogger logger, string message, params object[] args)
			=> logger.Log(LogLevel.Error, message, args);

		public static void Error(this ILogger logger, Exception e, string message, params object[] args)
			=> logger.Log(LogLevel.Error, e, message, args);

		/// <summary>
		/// Uses the exception's own Message as the log text and passes no format arguments; a null
		/// e throws on reading e.Message before anything is logged.
		/// </summary>
		public static void Error(this ILogger logger, Exception e)
			=> logger.Log(LogLevel.Error, e, e.Message);

		public static void Fatal(this ILogger logger, string message, params object[] args)
			=> logger.Log(LogLevel.Fatal, message, args);

		public static void Fatal(this ILogger logger, Exception e, string message, params object[] args)
			=> logger.Log(LogLevel.Fatal, e, message, args);
	}
}
