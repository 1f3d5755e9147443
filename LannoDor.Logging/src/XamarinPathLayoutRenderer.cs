using System;
using System.Text;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace LannoDor.Logging
{
	// Xamarin specific
	/// <summary>
	/// Useful for iOS and Android. Renders the overridden base directory or else the documents folder path.
	/// Example usage: ${xamarin-path}
	/// </summary>
	[LayoutRenderer("xamarin-path")]
	[AppDomainFixedOutput]
	public class XamarinPathLayoutRenderer : LayoutRenderer
	{
		/// <summary>
		/// AppDomainFixedOutput lets NLog cache the first result, so a later
		/// OverrideBaseDirectoryForLogs does not change a path that has already been rendered.
		/// </summary>
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			string directory = LoggerConfig.OverriddenBaseDirectory ??
			                   Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			builder.Append(directory);
		}
	}
}
