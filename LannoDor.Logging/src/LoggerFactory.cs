namespace LannoDor.Logging
{
	/// <summary>
	/// Each call returns a new Logger; instances are not cached.
	/// </summary>
	public class LoggerFactory : ILoggerFactory
	{
		/// <summary>
		/// typeof(T).ToString() gives the full type name, for example
		/// "LannoDor.Logging.LoggerFactory".
		/// </summary>
		public ILogger GetLogger<T>()
			where T : class
			=> GetLogger(typeof(T).ToString());

		public ILogger GetLogger(string loggerName)
		{
			return new Logger(loggerName);
		}
	}

	/// <summary>
	/// A static shortcut that needs no factory instance.
	/// </summary>
	public static class LoggerFactoryExtensions
	{
		public static ILogger GetLogger(string loggerName)
		{
			return new Logger(loggerName);
		}
	}
}
