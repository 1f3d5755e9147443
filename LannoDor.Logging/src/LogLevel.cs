namespace LannoDor.Logging
{
	/// <summary>
	/// The levels that ILogger.Log takes, from the most verbose to the most severe.
	/// </summary>
	public enum LogLevel
	{
		Trace,
		Debug,
		Info,
		Warn,
		Error,
		Fatal
	}
}
