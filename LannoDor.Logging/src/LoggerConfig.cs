using System;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using NLog.Targets;
using System.Xml;
using NLog.Common;
using NLog.Layouts;

namespace LannoDor.Logging
{
	/// <summary>
	/// Configures NLog once per process, either from an embedded NLog.config or from a built-in
	/// console and file setup.
	/// </summary>
	public static class LoggerConfig
	{
		private static bool _isConfigured;
		private const string ConfigFileName = "NLog.config";

		public static string LogFilePath { get; private set; }

		public static string OverriddenBaseDirectory { get; private set; }

		/// <summary>
		/// Only takes effect for paths rendered after the call, so call it before the first
		/// InitIfNecessary.
		/// </summary>
		public static void OverrideBaseDirectoryForLogs(string logBasePath) =>
			LoggerConfig.OverriddenBaseDirectory = logBasePath;

		/// <summary>
		/// The flag is not synchronized, so two threads racing here can both run the setup; the
		/// later configuration wins.
		/// </summary>
		public static void InitIfNecessary()
		{
			if (_isConfigured)
			{
				return;
			}

			// Must be registered before any configuration is parsed, because both the embedded
			// file and the default file path may use ${xamarin-path}.
			ConfigurationItemFactory.Default.LayoutRenderers
				.RegisterDefinition("xamarin-path", typeof(XamarinPathLayoutRenderer));

			InternalLogger.LogToConsole = true;

			if (!UseConfigFile())
			{
				UseDefaultConsoleConfig();
				LogManager.GetCurrentClassLogger().Log(NLog.LogLevel.Debug, "Couldn't find a NLog.config file. Make sure its Build Action is set to Embedded Resource. Using default logger configuration.");
			}

			// Set only after a configuration has been applied, so a throwing setup is retried on
			// the next call.
			_isConfigured = true;
		}

		/// <summary>
		/// Takes the first non-dynamic loaded assembly whose resource names contain "NLog.config";
		/// the match is a substring test, so "Foo.NLog.config" also qualifies.
		/// </summary>
		private static bool UseConfigFile()
		{
			// look for an embedded config file
			var assemblyWithFile = AppDomain.CurrentDomain
				.GetAssemblies()?
				.Where(assembly => !assembly.IsDynamic)
				.Select(assembly => new
				{
					Assembly = assembly,
					ManifestResourceNames = assembly.GetManifestResourceNames().ToArray()
				})
				.FirstOrDefault(x => x.ManifestResourceNames.Any(y => y.Contains(ConfigFileName)));

			var resourceName =
				assemblyWithFile?.ManifestResourceNames?.FirstOrDefault(x => x.Contains(ConfigFileName));

			if (resourceName == null)
			{
				return false;
			}

			var ressourceStream = assemblyWithFile?.Assembly.GetManifestResourceStream(resourceName);
			if (ressourceStream == null)
			{
				return false;
			}

			// use nlog config file found embedded in an assembly
			var config = new XmlLoggingConfiguration(XmlReader.Create(ressourceStream), null)
			{
				AutoReload = false
			};

			SetConfiguration(config);
			return true;
		}

		private static void UseDefaultConsoleConfig()
		{
			var config = new LoggingConfiguration();

			// targets where to log to: File and Console
			// NOTE: console logging doesn't work in iOS that's why we do also write to a logfile. Use VS Output window to see log in iOS Simulator.

			var consoleTarget = new ConsoleTarget();
			config.AddTarget("console", consoleTarget);
			var fileTarget = new FileTarget();
			config.AddTarget("file", fileTarget);

			// Resolved per event by XamarinPathLayoutRenderer, which yields the overridden
			// directory or the documents folder.
			var logsDir = "${xamarin-path}/logs/";
			fileTarget.FileName = logsDir + "logfile.txt";
			fileTarget.ArchiveFileName = logsDir + "logfile.{####}.txt";

			// 10240 * 1024 = 10,485,760 bytes, so the file rolls at 10 MiB.
			fileTarget.ArchiveAboveSize = 10240 * 1024; // in bytes
			// With rolling numbering and one archive, at most two files exist: the live log and
			// logfile.0000.txt.
			fileTarget.MaxArchiveFiles = 1;
			fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;

			// lets use a complex layout to write the log records to the targets
			var layout = "${date:format=o} [${level:uppercase=true}] <${logger}> ${message}${onexception:inner= ${exception:format=tostring:maxInnerExceptionLevel=10}}";
			consoleTarget.Layout = layout;
			fileTarget.Layout = layout;

			// add both targets to the configuration (each target could have its own rules!)
			config.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Debug, consoleTarget));
			config.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Debug, fileTarget));

			SetConfiguration(config);
		}

		/// <summary>
		/// Sets the NLog configuration.
		/// Depending on the usage of separate NLog.config files for web or core projects or not all logging directives can be loaded from config, which will require writing a small amount of code like this to get the LogFilePath (see the env depending logfile path).
		/// If target isn't found or the target is a MemoryTarget instead of FileTarget, the LogFilePath will be null.
		/// </summary>
		private static void SetConfiguration(LoggingConfiguration config)
		{
			LogManager.Configuration = config;

			// KISS - just get the first file target
			var fileTarget = config.ConfiguredNamedTargets.FirstOrDefault(x => x is FileTarget) as FileTarget;
			// Only a layout with no renderers has fixed text; the default path holds
			// ${xamarin-path}, so LogFilePath stays null there.
			LogFilePath = (fileTarget?.FileName as SimpleLayout)?.FixedText;
		}
	}
}
