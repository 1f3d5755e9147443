/*
 * Checks that a LoggerFactory logger writes to the file it reports, and that AppSettings reads its
 * base URL and environment.
 */
using LannoDor.Logging;
using LannoDor.Settings;
using Xunit;

namespace LannoDor.Tests
{
	public class LoggingAndSettingsTests
	{
		[Fact]
		public void LoggerFromFactoryWritesToTheFileItNames()
		{
			var logger = new LoggerFactory().GetLogger<LoggingAndSettingsTests>();
			var marker = Guid.NewGuid().ToString();

			logger.Info("written {0}", marker);
			// Flushes NLog's buffered targets so the line is in the file before it is read.
			NLog.LogManager.Flush();

			var path = logger.GetLogFilePath();
			Assert.Contains("written " + marker, File.ReadAllText(path));
		}

		[Fact]
		public void AppSettingsReadsTheEmbeddedConfig()
		{
			var settings = new AppSettings();

			Assert.Equal("127.0.0.1", settings.BaseUrl.Host);
			Assert.Equal(AppEnvironment.DEV, settings.Environment);
		}
	}
}
