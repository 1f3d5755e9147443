/*
 * Declares the read-only settings that AppSettings fills from embedded JSON: service URLs, SDK
 * keys, row-version values and the environment. The Sentry values that AppSettings also exposes
 * are not part of it.
 */
using System;

namespace LannoDor.Settings
{
	public interface IAppSettings
	{
		Uri BaseUrl { get; }
		Uri StatsUrl { get; }
		Uri StackAgentUrl { get; }
		string PendoAppKeyIos { get; }
		string PendoAppKeyAndroid { get; }
		string GoCanvasSdkKey { get; }
		UInt64 RowVersionPhotoExtension { get; }
		UInt64 RowVersionDocumentIsDrawing { get; }
		UInt64 RowVersionDocumentMoreFileTypes { get; }
		UInt64 RowVersionDocumentHasTakeoff { get; }
		UInt64 RowVersionDocumentIsOriginalReuploaded { get; }
		UInt64 RowVersionSmartPathGeometriesMetric { get; }
		UInt64 RowVersionDocumentHasWorkflows { get; }

		AppEnvironment Environment { get; }
	}
}
