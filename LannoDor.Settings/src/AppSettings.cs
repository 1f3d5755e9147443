/*
 * Loads the app's configuration once, in the constructor, from a JSON file embedded as a manifest
 * resource. Newtonsoft deserializes it into the string-typed ConfigJson, and LoadConfig then
 * converts each field: URLs become absolute Uri values, row versions go from hex text to UInt64,
 * and keys and the environment are copied across. Every property has a private setter, so values
 * are fixed once construction finishes.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;

namespace LannoDor.Settings
{
	public class AppSettings : IAppSettings
	{
		public AppSettings ()
		{
			// Any load failure throws out of the constructor, so no half-filled instance is
			// returned. Failures include a missing resource, bad JSON, a relative or null URL, or
			// non-hex row-version text.
			LoadConfig ();
		}

		void LoadConfig ()
		{
			// GetType returns the runtime type, so a subclass declared in another assembly would
			// look for the resource in that assembly instead.
			var assemb = GetType ().GetTypeInfo ().Assembly;
			// The name must match the embedded resource exactly. If it is absent, the stream is
			// null and the StreamReader constructor throws ArgumentNullException.
			using (var configStream = assemb.GetManifestResourceStream (Constants.Config.ConfigId)) {
				using (var configReader = new System.IO.StreamReader (configStream)) {
					var json = configReader.ReadToEnd ();
					// JSON keys missing from the file leave the matching ConfigJson strings null
					// and Environment at its default, DEV (0).
					var configStructure = JsonConvert.DeserializeObject<ConfigJson> (json);
					// UriKind.Absolute makes a relative value such as "api/" throw
					// UriFormatException, and a null string throws ArgumentNullException.
					BaseUrl = new Uri (configStructure.BaseUrl, UriKind.Absolute);
					StatsUrl = new Uri (configStructure.StatsUrl, UriKind.Absolute);
					StackAgentUrl = new Uri (configStructure.StackAgentUrl, UriKind.Absolute);
					PendoAppKeyIos = configStructure.PendoAppKeyIos;
					PendoAppKeyAndroid = configStructure.PendoAppKeyAndroid;
					GoCanvasSdkKey = configStructure.GoCanvasSdkKey;
					Environment = configStructure.Environment;

					// Base-16 parsing reads "1F" or "0x1F" as 31. A null string yields 0 rather
					// than throwing. Non-hex text throws FormatException, and more than 16 hex
					// digits throws OverflowException.
					RowVersionPhotoExtension = Convert.ToUInt64 (configStructure.RowVersionPhotoExtension, 16);
					RowVersionDocumentIsDrawing = Convert.ToUInt64 (configStructure.RowVersionDocumentIsDrawing, 16);
					RowVersionDocumentMoreFileTypes = Convert.ToUInt64 (configStructure.RowVersionDocumentMoreFileTypes, 16);
					RowVersionDocumentHasTakeoff = Convert.ToUInt64 (configStructure.RowVersionDocumentHasTakeoff, 16);
					RowVersionDocumentIsOriginalReuploaded = Convert.ToUInt64 (configStructure.RowVersionDocumentIsOriginalReuploaded, 16);
					RowVersionSmartPathGeometriesMetric = Convert.ToUInt64 (configStructure.RowVersionSmartPathGeometriesMetric, 16);
					RowVersionDocumentHasWorkflows = Convert.ToUInt64 (configStructure.RowVersionDocumentHasWorkflows, 16);

					// The three Sentry values are copied unchanged and are not declared on
					// IAppSettings, so code holding only the interface cannot reach them.
					SentryDNSiOS = configStructure.SentryDNSiOS;
					SentryDNSAndroid = configStructure.SentryDNSAndroid;
					SentryDNSWPF = configStructure.SentryDNSWPF;
				}
			}
		}

		#region Implement AppSettings

		public Uri BaseUrl { get; private set; }

		public Uri StatsUrl { get; private set; }

		public Uri StackAgentUrl { get; private set; }

		public string PendoAppKeyIos { get; private set; }

		public string PendoAppKeyAndroid { get; private set; }

		public string GoCanvasSdkKey { get; private set; }

		public AppEnvironment Environment { get; private set; }

		public UInt64 RowVersionPhotoExtension { get; private set; }

		public UInt64 RowVersionDocumentIsDrawing { get; private set; }

		public UInt64 RowVersionDocumentMoreFileTypes { get; private set; }

		public UInt64 RowVersionDocumentHasTakeoff { get; private set; }
		public UInt64 RowVersionDocumentIsOriginalReuploaded { get; private set; }

		public UInt64 RowVersionSmartPathGeometriesMetric { get; private set; }
		public UInt64 RowVersionDocumentHasWorkflows { get; private set; }

		public string SentryDNSiOS { get; private set; }
		public string SentryDNSAndroid { get; private set; }
		public string SentryDNSWPF { get; private set; }

		#endregion
	}

	/// <summary>
	/// Mirrors the JSON layout with every value except Environment kept as text, so parsing and
	/// validation happen in LoadConfig rather than in the serializer.
	/// </summary>
	public class ConfigJson
	{
		public string BaseUrl { get; set; }
		public string StatsUrl { get; set; }
		public string StackAgentUrl { get; set; }
		public string PendoAppKeyIos { get; set; }
		public string PendoAppKeyAndroid { get; set; }
		public string GoCanvasSdkKey { get; set; }
		/// <summary>
		/// Newtonsoft accepts either the member name, such as "QA", or its number, such as 1, for
		/// this enum.
		/// </summary>
		public AppEnvironment Environment { get; set; }

		public string RowVersionPhotoExtension { get; set; }
		public string RowVersionDocumentIsDrawing { get; set; }
		public string RowVersionDocumentMoreFileTypes { get; set; }
		public string RowVersionDocumentHasTakeoff { get; set; }
		public string RowVersionDocumentIsOriginalReuploaded { get; set; }
		public string RowVersionSmartPathGeometriesMetric { get; set; }
		public string RowVersionDocumentHasWorkflows { get; set; }

		public string SentryDNSiOS { get; set; }
		public string SentryDNSAndroid { get; set; }
		public string SentryDNSWPF { get; set; }
	}
}
