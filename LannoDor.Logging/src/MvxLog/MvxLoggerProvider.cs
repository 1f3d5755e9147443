/*
 * Creates a new wrapping logger for each category, named with an "MvvmCross : " prefix; disposal
 * does nothing.
 */
using Microsoft.Extensions.Logging;


namespace LannoDor.Logging.MvxLog
{
	public class MvxLoggerProvider : ILoggerProvider
	{
		public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
		{
			return new MvxLogger("MvvmCross : " + categoryName);
		}

		public void Dispose()
		{
		}
	}
}
