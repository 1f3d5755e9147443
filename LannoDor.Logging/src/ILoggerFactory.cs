/*
 * Hands out loggers identified either by a class type or by a name.
 */
namespace LannoDor.Logging
{
	public interface ILoggerFactory
	{
		ILogger GetLogger<T>()
			where T : class;

		ILogger GetLogger(string loggerName);
	}
}
