/*
 * Holds app-wide fixed values grouped by area in nested static classes: timings, size and length
 * limits, cache folder names, file extensions, MIME types, regex patterns and file dialog filters.
 * Two members are computed when the type initializes: the attachment extension array, built from
 * the Extensions constants, and the Attachment filter string built from that array. AppSettings
 * reads Config.ConfigId to find its embedded JSON. A few members are plain static fields rather
 * than const or readonly, so they can be reassigned while the app runs.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LannoDor.Settings
{
	/// <summary>
	/// A const value is copied into each calling assembly when that assembly compiles, so changing
	/// one needs its callers rebuilt. A static readonly value is read from this assembly at run
	/// time instead.
	/// </summary>
	public static class Constants
	{
		// Timing
		public static readonly TimeSpan SearchThrottleDelay = TimeSpan.FromMilliseconds (300);

		public const string FeaturesPath = "features";
		public const string DeveloperKey = "stack.developer";
		public const string OSSLicenseResource = "osslicenses.json";
		public const int DefaultMaxFieldLength = 2000;
		public const int ShortTextMaxFieldLength = 250;
		public const int TitleTextMaxFieldLength = 200;
		public const int MaxNumberOfLines = 5;
		public const string Thumbnail = "-thumb";

		public static class Measure
		{
			public static readonly TimeSpan RefreshAreaValueSample = TimeSpan.FromMilliseconds (200);
		}

		public static class Caching
		{
			public const string PrintFolder = "print_cache";
			public const string ShareFolder = "share_cache";
			public const string CapturesFolder = "Captures";
			public const string ImageCacheFolder = "image_cache";
			public const string ImageOfflineFolder = "offline";

			// Cache
			public static readonly TimeSpan ProjectReadSasExpiration = TimeSpan.FromHours (2);
			/// <summary>
			/// This pairs with ProjectReadSasExpiration, giving a 10-minute window inside a 2-hour
			/// lifetime. UserResource below uses the same pair with 2 hours inside 24.
			/// </summary>
			public static readonly TimeSpan ProjectReadSasExpiringSoon = TimeSpan.FromMinutes (10);
		}

		public static class Sync
		{
			public static readonly TimeSpan ProjectListSyncThrottle = TimeSpan.FromMinutes (1);

			// Throttling to debounce hits to the server servers.
			public static readonly TimeSpan ProjectSyncThrottle = TimeSpan.FromMinutes (1);
		}

		public static class IssueTracking
		{
			// Variable Keys
			public const string ProcessingQueueKey = "Key_Issue_Tracking_Processing_Queue";

			// Constants
			public static readonly TimeSpan DefaultDueDateTimeSpan = TimeSpan.FromDays (7);
			public static readonly Guid UnassignedUserId = Guid.Empty;
			/// <summary>
			/// The default suffix itself matches DuplicateNumberPattern, with group 1 capturing
			/// "1".
			/// </summary>
			public const string DefaultDuplicateNumber = "(1)";
			/// <summary>
			/// The $ anchor means only a parenthesised number at the very end counts. "Plan (3)"
			/// captures "3", "Plan (3) copy" does not match, and "Plan (x)" fails because \d+ needs
			/// digits. The Regex is built once, at type initialization, and then shared.
			/// </summary>
			public static readonly Regex DuplicateNumberPattern = new Regex (@"\((\d+)\)$");
		}

		public static class UserResource
		{
			public static readonly TimeSpan ReadSasExpiration = TimeSpan.FromHours (24);
			public static readonly TimeSpan ReadSasExpiringSoon = TimeSpan.FromHours (2);
		}

		public static class DocumentViewer
		{
			// Simple Drawing
			public const int LongPressMaxDelta = 30;

			// Friction Coefficient
			public const double FrictionCoefficient = 0.35;
			public const double DefaultFrictionCoefficient = 1;

			public const double SimpleViewerMaximumScale = 4;

			public static readonly TimeSpan UiEventsTrottleTimeSpan = TimeSpan.FromMilliseconds (250);
			public static readonly TimeSpan MatrixAnimationDuration = TimeSpan.FromMilliseconds (200);
			public static readonly TimeSpan LongPressDuration = TimeSpan.FromSeconds (0.4);
			/// <summary>
			/// Unlike its readonly neighbours, this is a writable static field, so any code can
			/// change the timeout for every later reader.
			/// </summary>
			public static TimeSpan InitHyperlinksLockTimeout = TimeSpan.FromSeconds (5);

			// Search
			public const double SearchZoomPaddingMultiplier = 3;
		}

		public static class Stats
		{
			public static readonly TimeSpan ExpirationToken = TimeSpan.FromHours (24);
		}

		public static class Sessions
		{
			public const int MaxSessionsPerCall = 50;

			public static readonly TimeSpan SessionLoopDuration = TimeSpan.FromSeconds (10);
			public static readonly TimeSpan SyncLoopDuration = TimeSpan.FromMinutes (5);
			public static readonly TimeSpan ForegroundIdleTime = TimeSpan.FromMinutes (5);
			public static readonly TimeSpan SessionLockTimeout = TimeSpan.FromSeconds (30);
		}

		public static class ProjetBrowse
		{
			/// <summary>
			/// This is also writable at run time, like InitHyperlinksLockTimeout.
			/// </summary>
			public static TimeSpan ContextLockTimeout = TimeSpan.FromMilliseconds (3500);
		}

		public static class Requests
		{
			/// <summary>
			/// Both page sizes are writable statics rather than const, so a change made at run time
			/// affects every later request that reads them.
			/// </summary>
			public static int PageSize = 100;
			public static int SyncUpPageSize = 99;

			public const string BearerAuthenticationScheme = "Bearer";
		}

		public static class Offline
		{
			// Different than reties for other flows. Exceeding this # of retries will simply not
			// requeue the message. There are no messages that are critical enough for that
			// to be a problem.
			public static int MaxRetryCount = 5;
		}

		public static class DeleteAccount
		{
			public static readonly TimeSpan PaymentStatusRefreshInterval = TimeSpan.FromSeconds (15);
		}

		public static class Attachment
		{
			/// <summary>
			/// The value equals 100 × 1,048,576. Being a long, it stays valid if raised past int's
			/// 2,147,483,647 limit.
			/// </summary>
			public const long MaxSize = 104857600;

			/// <summary>
			/// The order of entries here sets the order of patterns in Filter. Extensions.Zip is
			/// defined below but not listed, so it does not appear in Filter.
			/// </summary>
			public static readonly string[] SupportedExtensions =
			{
				Extensions.PDF, Extensions.Xls, Extensions.Xlsx, Extensions.Csv, Extensions.Doc, Extensions.Docx, Extensions.Ppt, Extensions.Pptx, Extensions.Txt, Extensions.Eml,
				Extensions.Odt, Extensions.Ods, Extensions.Odp,	Extensions.Dwg, Extensions.Dwf, Extensions.Dwfx, Extensions.Dwt, Extensions.Dxf,
				Extensions.Ifc, Extensions.Ifcxml, Extensions.Rvt, Extensions.Rfa, Extensions.Nwd, Extensions.Nwf, Extensions.Nwc, Extensions.Pln, Extensions.JPG, Extensions.JPEG, Extensions.Png, Extensions.Bmp,
				Extensions.Tif, Extensions.Tiff, Extensions.Gif, Extensions.Mp4, Extensions.Wmv, Extensions.Mov, Extensions.Avi, Extensions.Flv, Extensions.Mpp, Extensions.Xer,
				Extensions.Vsd, Extensions.Vsdx,
				Extensions.Psd, Extensions.AI, Extensions.Eps, Extensions.Indd, Extensions.Svg, Extensions.Dgn
			};

			/// <summary>
			/// Static initializers run in textual order, so this line must stay below
			/// SupportedExtensions. If it moved above, Select would receive null and the type
			/// initializer would throw. Prefixing each entry with "*" gives
			/// "Attachments|*.pdf;*.xls;*.xlsx;…", the description|pattern form that file dialog
			/// filters take.
			/// </summary>
			public static readonly string Filter = $"Attachments|{string.Join (";", SupportedExtensions.Select (e => $"*{e}"))}";
		}

		public static class AnnotationGroup
		{
			public const string DefaultName = "---";
		}

		public static class Annotations
		{
			public const string DefaultContextName = "Main";
			public const string PenUnicodeCharacter = "\uF303";

			public const int RotationLeverWidth = 3;
			public const int RotationHandleLength = 19;

			public const float MeasureBadgeOpacity = 0.8f;
		}

		public static class Config
		{
			/// <summary>
			/// AppSettings passes this to GetManifestResourceStream, which needs an exact,
			/// case-sensitive match with the embedded resource's name. Otherwise the AppSettings
			/// constructor throws.
			/// </summary>
			public const string ConfigId = "LannoDor.Settings.Config.json";
		}

		public static class CustomForms
		{
			public const int MaxSubmissionRetryCount = 20;
		}

		public static class Document
		{
			public const string SheetTextJson = "_sheettext.bin";
			public const string HyperlinkJson = "_hyperlinks.bin";
		}

		public static class Export
		{
			public const int LoopWaitTimeInMs = 500;
			public const int FolderLayersToDisplayInDescription = 2;
		}

		public static class Extensions
		{
			/// <summary>
			/// Every entry is lower case with a leading dot. Attachment.Filter relies on that dot
			/// when it prefixes "*" to form patterns such as "*.pdf".
			/// </summary>
			public const string PDF = ".pdf";
			public const string JPG = ".jpg";
			public const string JPEG = ".jpeg";
			public const string Png = ".png";
			public const string Bmp = ".bmp";
			public const string Gif = ".gif";
			public const string Tif = ".tif";
			public const string Tiff = ".tiff";
			public const string Zip = ".zip";
			public const string Xls = ".xls";
			public const string Xlsx = ".xlsx";
			public const string Csv = ".csv";
			public const string Doc = ".doc";
			public const string Docx = ".docx";
			public const string Ppt = ".ppt";
			public const string Pptx = ".pptx";
			public const string Txt = ".txt";
			public const string Eml = ".eml";
			public const string Odt = ".odt";
			public const string Ods = ".ods";
			public const string Odp = ".odp";
			public const string Dwg = ".dwg";
			public const string Dwf = ".dwf";
			public const string Dwfx = ".dwfx";
			public const string Dwt = ".dwt";
			public const string Dxf = ".dxf";
			public const string Ifc = ".ifc";
			public const string Ifcxml = ".ifcxml";
			public const string Rvt = ".rvt";
			public const string Rfa = ".rfa";
			public const string Nwd = ".nwd";
			public const string Nwf = ".nwf";
			public const string Nwc = ".nwc";
			public const string Pln = ".pln";
			public const string Mp4 = ".mp4";
			public const string Wmv = ".wmv";
			public const string Mov = ".mov";
			public const string Avi = ".avi";
			public const string Flv = ".flv";
			public const string Mpp = ".mpp";
			public const string Xer = ".xer";
			public const string Vsd = ".vsd";
			public const string Vsdx = ".vsdx";
			public const string Psd = ".psd";
			public const string AI = ".ai";
			public const string Eps = ".eps";
			public const string Indd = ".indd";
			public const string Svg = ".svg";
			public const string Dgn = ".dgn";
		}

		public static class FTSConstants
		{
			public const string FTSIndexKeyWord = "_fts_index";
			public const string FTSInsertKeyWord = "_Insert";
			public const string FTSDeleteKeyWord = "_Delete";
			public const string FTSUpdateKeyWord = "_Update";
		}

		public static class Image
		{
			public const int MaxImageSize = 2160;
			public const int DefaultJpegEncoderQuality = 80;

			public static class Panorama
			{
				public const int MinimumHeight = 1024;
				/// <summary>
				/// The minimum width is twice the minimum height, giving 2048 × 1024.
				/// </summary>
				public const int MinimumWidth = 2048;
			}
		}

		public static class ImageCache
		{
			public const int FallbackDownloadLoopWaitTimeInMs = 100;
		}

		public static class Layer
		{
			public const string DefaultName = "---";
		}

		public static class Measures
		{
			/// <summary>
			/// The whole body is optional, so "" matches. "12.5m", "12,5", "." and "m" alone also
			/// match because each part is optional. "12m2" fails because nothing may follow the m.
			/// </summary>
			public const string MeasureMetricRegex = @"^([0-9]*[.,]?[0-9]*[m]?)?$";
			/// <summary>
			/// In this verbatim string, "" is one quote character, so \"" is a literal straight
			/// double quote in the regex; straight and curly quotes, the apostrophe and the
			/// backtick all serve as unit marks. For example, "5' 6"" matches as 5, apostrophe,
			/// space, 6, quote. "5'-6 1/2"" matches with the dash as separator and " 1/2" as the
			/// fraction group. An empty string also matches.
			/// </summary>
			public const string MeasureImperialRegex = @"^\d*(\s?\d*\/?\d*)?\s*(\""|”|\'|`|’)?[-\s]?\d*(\s\d*\/?\d*)?(\""|”|\'|`|’)?$";
		}

		public static class Migration
		{
			public const string UserMigrationVersion = "UserMigrationVersion";
		}

		public static class MimeTypes
		{
			public const string Image = "application/image";
			public const string JPG = "image/jpeg";
			public const string GIF = "image/gif";
			public const string PDF = "application/pdf";
			public const string PNG = "image/png";
			public const string Tiff = "image/tiff";
			public const string CSV = "text/csv";
			public const string Word = @"application/vnd.ms-word.document.macroEnabled.12";
			public const string Binary = "application/octet-stream";
		}

		public static class Mouse
		{
			/// <summary>
			/// 120 is the per-notch wheel delta that Windows reports, so a delta of 240 divided by
			/// this gives 2 notches.
			/// </summary>
			public const double WheelThick = 120.0;
		}

		public static class Notifications
		{
			public static class Keys
			{
				public const string Destination = "destination";
				public const string Payload = "payload";
			}
		}

		/// <summary>
		/// For SamplePanorama
		/// </summary>
		public static class PanoView
		{
			public const double MinimumFieldOfView = 1.0;
			public const double MaximumFieldOfView = 140.0;
			/// <summary>
			/// The default of 100 lies inside the 1 to 140 range set by the two limits above.
			/// </summary>
			public const double DefaultFieldOfView = 100.0;
			/// <summary>
			/// The phi limits stop just inside 0 and 180 instead of reaching them.
			/// </summary>
			public const double MinimumCameraPhi = 0.01;
			public const double MaximumCameraPhi = 179.99;
			public const double TranslationSpeedRatio = 10.0;
		}

		public static class PhotoViewer
		{
			public const int SwipeDelta = 100;
		}

		public static class Repository
		{
			public const int QueryLimit = 990;
		}

		public static class Share
		{
			public const string PhotoDefaultFileName = "LannoDor-Photos.zip";
			public const int PhotoDownloadDegreeOfParallelism = 4;
		}

		public static class Smartlink
		{
			public const int Scale = 2;
		}

		public static class Stamp
		{
			/// <summary>
			/// This uses the same description|pattern layout as Attachment.Filter but is written
			/// out by hand, so it does not change when Extensions changes.
			/// </summary>
			public const string OpenFileFilter = "Image or PDF files (*.png;*.jpeg;*.jpg;*.pdf)|*.png;*.jpeg;*.jpg;*.pdf";
		}

		public static class Stylus
		{
			public const int MinimumScrollDelta = 5;
		}

		public static class Support
		{
			public const string PhoneNumber = "15555550100";
			public const string Email = "support@helpdesk.example";
		}

		public static class Timing
		{
			public const int DefaultDelayedProgressDelayMs = 500;
			public const int FastDelayedProgressDelayMs = 100;
		}

		public static class Viewer
		{
			public const int TileDownloadDegreeOfParallelism = 8;
		}
	}
}
