/*
 * Wraps one drawing annotation (shape, text, pin, measure, count, link or stamp) for editing and
 * display on a document sheet. Instances are built from a stored `Annotation` with its group and
 * document, from SmartPath records, as new drawings, or as copies of another instance.
 * Type-specific JSON in `Data` is parsed into `Photos`, `Issue`, `Stamp`, `HyperlinkInfo`,
 * `TextInfo`, `Measure`, `CountInfo` or `IsFilled`, and `ToAnnotation` writes it back. Geometry
 * lives in `Strokes`, in viewport units that double the page; shapes keep a nine-point handle grid
 * in the first stroke, which `ResizeFromHandle` rebuilds and `FindHandleAt` hit-tests. Most
 * setters redraw through `AnnotationManager` under `AnnotationManagerContextId`, and editing steps
 * set `Modified`, which stamps `ModifiedOn`.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using MathNet.Numerics.LinearAlgebra;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Extensions;
using LannoDor.Client.Helpers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Helpers.Geometries;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer;
using Color = LannoDor.Client.Entities.Annotations.Color;
using DateTime = System.DateTime;
using DateTimeOffset = System.DateTimeOffset;
using Encoding = System.Text.Encoding;
using Guid = System.Guid;
using Point = LannoDor.Client.Entities.Annotations.Point;
using Unit = System.Reactive.Unit;
using Rectangle = LannoDor.Client.Entities.Annotations.Rectangle;

namespace LannoDor.Core.ViewModels.Annotations
{
	/// <summary>
	/// Derives from `MvxNotifyPropertyChanged`, so `SetProperty` raises change notifications for
	/// bound views and returns true only when the value actually changed. Most setters below use
	/// that result to ask `AnnotationManager` for a redraw only on real changes.
	/// </summary>
	public class AnnotationViewModel : MvxNotifyPropertyChanged
	{
		/// <summary>
		/// Every stroke coordinate, `DocumentSize` and `DocumentResolution` is expressed in units
		/// twice the page's own; a 1000 by 800 page gives a `DocumentSize` of 2000 by 1600.
		/// </summary>
		public const int AnnotationsViewportScale = 2;
		public const float SmartlinkOpacity = 0.21f;
		public const float A0Width = 3456f;
		public const float A0Height = 2592f;
		public const string TextAnnotationBorderSettingKey = "TextAnnotationBorderSettingKey";
		public const string TextAnnotationBackgroundSettingKey = "TextAnnotationBackgroundSettingKey";
		public const string TextAnnotationFontSizeSettingKey = "TextAnnotationFontSizeSettingKey";
		public const string ArrowTextAnnotationBorderSettingKey = "ArrowTextAnnotationBorderSettingKey";
		public const string ArrowTextAnnotationBackgroundSettingKey = "ArrowTextAnnotationBackgroundSettingKey";
		public const string ArrowTextAnnotationFontSizeSettingKey = "ArrowTextAnnotationFontSizeSettingKey";
		public const float DefaultTextFontSize = 64f;
		public const bool DefaultTextBorderState = false;
		public const bool DefaultArrowTextBorderState = true;
		public const bool DefaultTextBackgroundState = false;
		/// <summary>
		/// Growth in both directions applied by `AddResizeHandles` when a Text annotation gets its
		/// handle grid, so its nine handles start 20 units apart from corner to corner.
		/// </summary>
		private const int DefaultTextAnnotationSize = 20;
		/// <summary>
		/// Offset in stroke units used by `RectifyDefaultAnnotationBehavior`; a tap at (500, 300)
		/// gets a second point at (400, 400).
		/// </summary>
		private const int DefaultArrowTextAnnotationSize = 100;
		/// <summary>
		/// Halves the view-based minimum in `GetMinimumResizeSize`, so the smallest box a shape can
		/// be resized to is half of 25 view units.
		/// </summary>
		private const float MinimumResizeMatchRadiusFactor = 0.5f;
		/// <summary>
		/// Multiplies `HandleMatchRadius` into `MinimumHandleSpread`; with a radius of 30 units,
		/// shapes narrower or shorter than 90 units get expanded handles.
		/// </summary>
		private const float MinimumHandleSpreadMatchRadiusFactor = 3f;

		/// <summary>
		/// Virtual so derived view models can refuse multi-selection; this class always allows it.
		/// </summary>
		public virtual bool CanMultiSelect => true;
		/// <summary>
		/// These three services are resolved from the MvvmCross container only on first use.
		/// `AnnotationService`, `DeviceInfo`, `_accountService` and `AnnotationManager` are
		/// resolved when the object is built, so the container must be set up before any
		/// constructor runs, the parameterless one included.
		/// </summary>
		private readonly Lazy<IIssueTrackingService> _issueTrackingService = new(() => Mvx.IoCProvider.Resolve<IIssueTrackingService>());
		private IIssueTrackingService IssueTrackingService => _issueTrackingService.Value;
		private readonly Lazy<IStampService> _stampService = new(() => Mvx.IoCProvider.Resolve<IStampService>());
		private IStampService StampService => _stampService.Value;
		private readonly Lazy<IMatchCalloutsService> _matchingService = new (() => Mvx.IoCProvider.Resolve<IMatchCalloutsService>());
		public IAnnotationService AnnotationService { get; } = Mvx.IoCProvider.Resolve<IAnnotationService>();
		private IMatchCalloutsService MatchingService => _matchingService.Value;
		public IDeviceInfo DeviceInfo { get; } = Mvx.IoCProvider.Resolve<IDeviceInfo>();

		private readonly IAccountService _accountService = Mvx.IoCProvider.Resolve<IAccountService>();
		/// <summary>
		/// Resolved anew on every read; it is the localized fallback name that `OwnerAndLayer`
		/// shows when an issue has no creator.
		/// </summary>
		private string FormerUserName => Mvx.IoCProvider.Resolve<IMvxLanguageBinder>().GetText(nameof (Strings.user_notavailable));

		public IAnnotationManager AnnotationManager { get; } = Mvx.IoCProvider.Resolve<IAnnotationManager>();
		/// <summary>
		/// Passed to every `AnnotationManager` call so drawing, selection and scale apply to one
		/// editor surface. The literal "Main" is compared in `SetState`, `RemoveLastPoint` and
		/// `IsMainEditor`, and the `Issue` setter always draws in "Main".
		/// </summary>
		public string AnnotationManagerContextId { get; set; } = "Main";

		/// <summary>
		/// Stamped with the current time by the `Modified` setter; `MinValue` means no edit was
		/// recorded since the object was built.
		/// </summary>
		public DateTimeOffset ModifiedOn { get; set; } = DateTimeOffset.MinValue;

		/// <summary>
		/// Set only by the loading constructor for Issue annotations; other constructors leave it
		/// null.
		/// </summary>
		public IssueAnnotationModel IssueAnnotationInfo { get; }

		/// <summary>
		/// Loading constructor. `Initialize` must run first because the branch taken depends on the
		/// `AnnotationType` it copies. Each type branch returns early, so exactly one kind of
		/// `Data` is parsed, and the fill flag is read only for types not matched above it.
		/// </summary>
		public AnnotationViewModel(Annotation source, AnnotationGroup group, Document document)
		{
			Initialize(source, group, document);
			if (AnnotationType == AnnotationType.Photo)
			{
				try
				{
					// A photo record with no data or unreadable data is removed from the store,
					// but the view model is still built.
					Photos = LannoDorMvxJsonConverter.Deserialize<Photo[]>(source.Data ?? string.Empty);
					if (source.Data == null)
					{
						AnnotationService.Remove(source).FireAndForget();
					}
				}
				catch
				{
					AnnotationService.Remove(source).FireAndForget();
				}

				return;
			}

			if (AnnotationType == AnnotationType.Issue)
			{
				IssueAnnotationInfo = LannoDorMvxJsonConverter.Deserialize<IssueAnnotationModel>(source.Data ?? string.Empty);
				// The issue is looked up among those the tracking service currently holds; with no
				// match `Issue` stays null, and `ToAnnotation` then writes no `Data` for this
				// annotation.
				Issue = IssueTrackingService.Issues.FirstOrDefault(i => i.IssueDetails.Id == IssueAnnotationInfo.IssueId)?.IssueDetails;
				return;
			}

			if (AnnotationType == AnnotationType.Stamp)
			{
				Stamp = LannoDorMvxJsonConverter.Deserialize<StampInfo>(source.Data ?? string.Empty);
				return;
			}

			if (AnnotationType == AnnotationType.Hyperlink)
			{
				HyperlinkInfo = LannoDorMvxJsonConverter.Deserialize<HyperlinkInfo>(source.Data ?? string.Empty);
				// Internal links resolve their target document in the background, and
				// `CanNavigate` is set later by the `HyperlinkTargetDocumentId` setter; other link
				// kinds are navigable as soon as they carry a URL.
				if (HyperlinkInfo.Type == HyperlinkInfoType.InternalHyperlink)
				{
					ParseHyperlinkTarget(HyperlinkInfo).FireAndForget();
				}
				else
					CanNavigate = !string.IsNullOrEmpty(HyperlinkInfo.Url);

				return;
			}

			if (AnnotationType is AnnotationType.Text or AnnotationType.ArrowText)
			{
				// Missing or empty text data still yields a TextInfo so later reads of Description
				// need no null check.
				TextInfo = LannoDorMvxJsonConverter.Deserialize<TextInfo>(source.Data ?? string.Empty) ?? new TextInfo();
				return;
			}

			if (IsMeasure)
			{
				// Without readable measure data Measure stays null; callers using Measure! on such
				// an instance would throw.
				if (LannoDorMvxJsonConverter.Deserialize<MeasureInfo>(source.Data ?? string.Empty) is not { } measureInfo)
				{
					return;
				}

				Measure = new MeasureViewModel(this, measureInfo);
				return;
			}

			if (AnnotationType is AnnotationType.Count)
			{
				// Count settings live on the group, not the annotation, so every member of a group
				// shares them.
				CountInfo = LannoDorMvxJsonConverter.Deserialize<Count>(group.Data ?? string.Empty);
				return;
			}

			if (HasFillBehavior)
			{
				// Empty or missing `Data` means not filled, without calling the deserializer.
				var parsedAnnotation = string.IsNullOrEmpty(source.Data)
					? null
					: LannoDorMvxJsonConverter.Deserialize<AnnotationInfo>(source.Data);
				IsFilled = parsedAnnotation?.IsFilled ?? false;
			}
		}

		/// <summary>
		/// Copies the stored record's fields into properties, several of whose setters already call
		/// `AnnotationManager.Draw`. `Strokes` comes from the JSON in `Path`. `Color` is set while
		/// `Group` is still unset, so the stored colour is accepted first; assigning `Group`
		/// afterwards replaces it with the group's colour when that group is not the default.
		/// </summary>
		protected void Initialize(Annotation source, AnnotationGroup group, Document document)
		{
			this.Id = source.Id;
			this.DocumentId = source.DocumentId;
			this.DocumentName = document.Name;
			this.ProjectId = source.ProjectId;
			this.LayerId = source.LayerId;
			this.OwnerId = source.OwnerId;
			this.AnnotationType = source.AnnotationType;
			this.Thickness = source.Thickness;
			// Must stay before the `Group` assignment: once a non-default group is set, the
			// `Color` setter rejects any colour other than the group's.
			this.Color = Color.FromInt(source.Color);
			this.DocumentRotation = document.Rotation;
			// Document dimensions are doubled to match the annotation viewport scale used for all
			// stroke coordinates.
			this.DocumentSize = new Size(document.Width * AnnotationsViewportScale, document.Height * AnnotationsViewportScale);
			this.DocumentUpscale = document.UpscaleRatio ?? 1m;
			// Resolution is the mean of the two page resolutions, doubled by the viewport scale;
			// see `ResolutionOf`.
			this.DocumentResolution = ResolutionOf(document);
			this.Text = source.Text;
			this.FontSize = source.FontSize;
			this.InitialScale = source.InitialScale;
			this.ShowBorder = source.ShowBorder;
			this.Strokes = LannoDorMvxJsonConverter.Deserialize<Stroke[]>(source.Path);
			this.State = AnnotationState.Unselected;
			this.IsClosed = source.IsClosed;
			this.Rotation = source.Rotation;
			// The raw stored style is kept so ToAnnotation can write it back unchanged unless
			// LineStyle is set afterwards.
			_storedLineStyle = source.LineStyle;
			// The current `LineStyle` is the stored integer mapped through `LineStyleRules`, while
			// the raw value is kept apart for `ToAnnotation`.
			_lineStyle = LineStyleRules.FromStored(source.LineStyle);
			this.Group = group;

			// A stored width and height means the record keeps only the top-left point; the nine
			// handles are rebuilt from it by dragging handle 8 to the far corner.
			if (source is { Width: > 0, Height: > 0 })
			{
				// Needs at least one stroke with one point in `Path` whenever a positive width and
				// height are stored.
				var point = new Point(Strokes[0].Points[0]);
				// `AddStroke(false)` creates a stroke only when none exists, so the nine handle
				// copies are appended to the stroke already loaded; `ResizeFromHandle` then
				// rewrites the first nine points of the first stroke.
				AddResizeHandles(point);
				// Handle 8 is the bottom-right of the 3x3 grid; the distance argument is a
				// placeholder for a synthetic touch.
				SetSelectedPoint(new TouchedPoint(Id, 0, 8, 1));
				var target = new Point(point.X + source.Width, point.Y + source.Height);
				ResizeFromHandle(_selectedPoint, target);
				// Resizing here only restores geometry, so the flag set by ResizeFromHandle is
				// cleared again.
				IsResizing = false;
			}
		}
		/// <summary>
		/// Loads a SmartPath geometry: the takeoff snapshot id becomes `LayerId` and the colour is
		/// built from 0. `DocumentId`, `Group` and `Strokes` are not set here, so `Strokes` keeps
		/// its empty default until another caller fills it.
		/// </summary>
		protected void Initialize(SmartPathGeometry source, Document document)
		{
			this.Id = source.Id;
			this.DocumentName = document.Name;
			this.ProjectId = source.ProjectId;
			this.LayerId = source.TakeoffSnapshotId;
			this.AnnotationType = AnnotationType.SmartPathGeometry;
			this.Thickness = source.LineWidth;
			this.DocumentRotation = document.Rotation;
			this.DocumentSize = new Size(document.Width * AnnotationsViewportScale, document.Height * AnnotationsViewportScale);
			this.DocumentUpscale = document.UpscaleRatio ?? 1m;
			this.DocumentResolution = ResolutionOf(document);
			this.State = AnnotationState.Unselected;
			this.Color = Color.FromInt(0);
		}
		/// <summary>
		/// Same as the geometry overload, but also copies the label text and font size carried by a
		/// SmartPath annotation.
		/// </summary>
		protected void Initialize(SmartPathAnnotation source, Document document)
		{
			this.Id = source.Id;
			this.DocumentName = document.Name;
			this.ProjectId = source.ProjectId;
			this.LayerId = source.TakeoffSnapshotId;
			this.AnnotationType = AnnotationType.SmartPathAnnotation;
			this.Thickness = source.LineWidth;
			this.DocumentRotation = document.Rotation;
			this.DocumentSize = new Size(document.Width * AnnotationsViewportScale, document.Height * AnnotationsViewportScale);
			this.DocumentUpscale = document.UpscaleRatio ?? 1m;
			this.DocumentResolution = ResolutionOf(document);
			this.Text = source.Text;
			this.FontSize = source.FontSize;
			this.State = AnnotationState.Unselected;
			this.Color = Color.FromInt(0);
		}

		/// <summary>
		/// Runs fire-and-forget from the constructors, so the target id arrives after construction;
		/// assigning it goes through the `HyperlinkTargetDocumentId` setter, which recomputes
		/// `CanNavigate`. Only internal links are sent to the matching service.
		/// </summary>
		private async Task ParseHyperlinkTarget(HyperlinkInfo hyperlinkInfo)
		{
			if (hyperlinkInfo != null)
			{
				if (hyperlinkInfo.Type == HyperlinkInfoType.InternalHyperlink)
				{
					HyperlinkTargetDocumentId = await MatchingService.ParseDocumentTargetForHyperlink(ProjectId, hyperlinkInfo);
				}
			}
			else
				HyperlinkTargetDocumentId = null;
		}

		private float GetSheetSizeRescaling()
		{
			// Scales against the A0 reference size along the longer side; a 6912-wide landscape
			// sheet gives 6912 / 3456 = 2.
			return DocumentSize.Width >= DocumentSize.Height ? DocumentSize.Width / A0Width : DocumentSize.Height / A0Width;
		}

		/// <summary>
		/// Example: at zoom 1 on a sheet 6912 units wide the rescaling is 2, giving 0.5. The
		/// constructors store the result in `InitialScale`, which `TouchBoundsAt`,
		/// `TouchShapeSide`, `SetState` and `GetEqualArcs` divide by.
		/// </summary>
		public float GetInitialScaleForZoom()
		{
			// Dividing by the sheet rescaling keeps text sized the same relative to the sheet
			// whatever the sheet size is.
			return AnnotationManager.GetZoom(AnnotationManagerContextId) / GetSheetSizeRescaling();
		}

		/// <summary>
		/// Builds a new annotation for a given editor context. `AnnotationManagerContextId` is
		/// assigned before the setters that draw and before `GetInitialScaleForZoom`, since both
		/// read it. Layer, owner, document, project and document rotation are not set by this
		/// overload.
		/// </summary>
		public AnnotationViewModel(AnnotationType annotationType, Color color, Document document, string annotationManagerContextId)
		{
			Id = Guid.NewGuid();
			this.AnnotationType = annotationType;
			// New annotations always write the current LineStyle, since they have no stored value
			// to preserve.
			this._lineStyleChanged = true;
			this.AnnotationManagerContextId = annotationManagerContextId;

			Thickness = 2;
			Color = color;
			Text = string.Empty;
			FontSize = DefaultTextFontSize;
			CanNavigate = true;
			this.ShowBorder = annotationType == AnnotationType.ArrowText;
			State = AnnotationState.Initialized;
			this.DocumentSize = new Size(document.Width * AnnotationsViewportScale, document.Height * AnnotationsViewportScale);
			this.DocumentUpscale = document.UpscaleRatio ?? 1m;
			this.DocumentResolution = ResolutionOf(document);
			InitialScale = GetInitialScaleForZoom();
		}
		/// <summary>
		/// Builds a new annotation tied to a layer, owner and document; the context id keeps its
		/// default "Main". A measure gets calibration from the document, and a missing ratio
		/// becomes 0, which keeps `DisplayMeasure` and `HasMeasureBadges` false.
		/// </summary>
		public AnnotationViewModel(AnnotationType annotationType, Guid layerId, Guid currentUserId, Document document, Color color)
		{
			Id = Guid.NewGuid();
			LayerId = layerId;
			OwnerId = currentUserId;
			DocumentId = document.Id;
			ProjectId = document.ProjectId;
			AnnotationType = annotationType;
			this._lineStyleChanged = true;

			Thickness = 2;
			Color = color;
			DocumentRotation = document.Rotation;
			this.DocumentSize = new Size(document.Width * AnnotationsViewportScale, document.Height * AnnotationsViewportScale);
			this.DocumentUpscale = document.UpscaleRatio ?? 1m;
			this.DocumentResolution = ResolutionOf(document);

			Text = string.Empty;
			FontSize = DefaultTextFontSize;
			CanNavigate = true;

			InitialScale = GetInitialScaleForZoom();

			this.ShowBorder = annotationType == AnnotationType.ArrowText;

			State = AnnotationState.Initialized;
			if (IsMeasure)
			{
				var measureInfo = new MeasureInfo
				{
					CalibrationRatio = document.CalibrationRatio ?? 0,
					CalibrationUnitType = document.CalibrationUnitType,
				};

				Measure = new MeasureViewModel(this, measureInfo);
			}
		}
		/// <summary>
		/// Copy constructor: the copy gets a new id, the given owner and the Unselected state.
		/// Without a document it reuses the source's size and resolution, but its upscale falls
		/// back to 1 rather than the source's. The context id is not copied, and `Group` is
		/// assigned before `Color`, so with a non-default group only a colour equal to the group's
		/// is kept.
		/// </summary>
		public AnnotationViewModel(AnnotationViewModel source, Document? document, Guid userId)
		{
			Id = Guid.NewGuid();
			OwnerId = userId;

			LayerId = source.LayerId;
			DocumentId = source.DocumentId;
			Group = source.Group;
			ProjectId = source.ProjectId;
			DocumentRotation = source.DocumentRotation;
			DocumentSize = document != null ? new Size(document.Width * AnnotationsViewportScale, document.Height * AnnotationsViewportScale) : source.DocumentSize;
			this.DocumentUpscale = document?.UpscaleRatio ?? 1;
			this.DocumentResolution = document != null ? ResolutionOf(document) : source.DocumentResolution;

			AnnotationType = source.AnnotationType;
			Thickness = source.Thickness;
			Color = source.Color;

			Text = source.Text;
			FontSize = source.FontSize;
			CanNavigate = source.CanNavigate;

			InitialScale = source.InitialScale;
			ShowBorder = source.ShowBorder;

			State = AnnotationState.Unselected;
			IsClosed = source.IsClosed;
			Rotation = source.Rotation;
			_lineStyle = source._lineStyle;
			_storedLineStyle = source._storedLineStyle;
			_lineStyleChanged = source._lineStyleChanged;
			this._isFilled = source.IsFilled;

			// The serialize and deserialize round trip gives the copy its own points, so moving it
			// leaves the source untouched.
			Strokes = LannoDorMvxJsonConverter.Deserialize<Stroke[]>(
				LannoDorMvxJsonConverter.Serialize(source.Strokes));
			if (AnnotationType == AnnotationType.Photo)
			{
				Photos = LannoDorMvxJsonConverter.Deserialize<Photo[]>(
					LannoDorMvxJsonConverter.Serialize(source.Photos));
			}
			else if (AnnotationType == AnnotationType.Issue)
			{
				// The issue model is shared with the source, not duplicated as the other payloads
				// are.
				Issue = source.Issue;
			}
			else if (AnnotationType == AnnotationType.Stamp)
			{
				Stamp = LannoDorMvxJsonConverter.Deserialize<StampInfo>(
					LannoDorMvxJsonConverter.Serialize(source.Stamp));
			}
			else if (AnnotationType == AnnotationType.Hyperlink)
			{
				HyperlinkInfo = LannoDorMvxJsonConverter.Deserialize<HyperlinkInfo>(
					LannoDorMvxJsonConverter.Serialize(source.HyperlinkInfo));
				ParseHyperlinkTarget(HyperlinkInfo).FireAndForget();
			}
			else if (AnnotationType is AnnotationType.Text or AnnotationType.ArrowText)
			{
				TextInfo = LannoDorMvxJsonConverter.Deserialize<TextInfo>(
					LannoDorMvxJsonConverter.Serialize(source.TextInfo)) ?? new TextInfo();
			}
			else if (IsMeasure && source.Measure != null)
			{
				// A measure built without measure data is copied without one, as it was loaded.
				Measure = new MeasureViewModel(this, source.Measure.ToMeasureInfo());
			}
		}
		/// <summary>
		/// Expects at least one stroke, since `First` is called on `Strokes`; annotations of any
		/// other type, or arrow texts that already have two points, are left unchanged.
		/// </summary>
		public void RectifyDefaultAnnotationBehavior()
		{
			if (AnnotationType == AnnotationType.ArrowText)
			{
				// An arrow text with one tap gets a second point 100 units left and down so the
				// arrow has a visible length.
				if (Strokes.First().Points.Length == 1)
				{
					AddPoint(new Point
					{
						X = Strokes.First().Points[0].X - DefaultArrowTextAnnotationSize,
						Y = Strokes.First().Points[0].Y + DefaultArrowTextAnnotationSize
					});
				}
			}
		}

		/// <summary>
		/// Leaves an empty id and default state; the services resolved by field initializers are
		/// still resolved.
		/// </summary>
		public AnnotationViewModel()
		{
			Id = Guid.Empty;
		}

		/// <summary>
		/// Group colour overrides the local colour for non-default groups. Only one `Data` branch
		/// applies; Count annotations and types without a branch leave `Data` unset, because count
		/// settings belong to the group. Width and Height are not written; the whole handle grid
		/// goes into `Path`. `LineStyle` writes the stored raw value back unless the style was
		/// changed or the annotation is new.
		/// </summary>
		public Annotation ToAnnotation()
		{
			var annotation = new Annotation
			{
				Id = Id,
				GroupId = Group?.Id,
				DocumentId = DocumentId,
				ProjectId = ProjectId,
				LayerId = LayerId,
				OwnerId = OwnerId,
				AnnotationType = AnnotationType,
				Thickness = Thickness,
				Color = (Group is { IsDefault: false }) ? Group.GroupColor : Color.ToInt(),

				Text = Text,
				FontSize = FontSize,
				InitialScale = InitialScale,
				ShowBorder = ShowBorder,

				Path = LannoDorMvxJsonConverter.Serialize(Strokes),
				IsClosed = IsClosed,
				Rotation = Rotation,
				LineStyle = _lineStyleChanged ? (int)LineStyle : _storedLineStyle
			};

			if (AnnotationType == AnnotationType.Photo)
			{
				annotation.Data = LannoDorMvxJsonConverter.Serialize(Photos);
			}
			else if (AnnotationType == AnnotationType.Issue && Issue != null)
			{
				annotation.Data = LannoDorMvxJsonConverter.Serialize(new IssueAnnotationModel
				{
					IssueId = Issue.Id
				});
			}
			else if (AnnotationType == AnnotationType.Stamp)
			{
				annotation.Data = LannoDorMvxJsonConverter.Serialize(Stamp);
			}
			else if (AnnotationType == AnnotationType.Hyperlink)
			{
				annotation.Data = LannoDorMvxJsonConverter.Serialize(HyperlinkInfo);
			}
			else if (AnnotationType is AnnotationType.Text or AnnotationType.ArrowText)
			{
				annotation.Data = LannoDorMvxJsonConverter.Serialize(TextInfo);
			}
			else if (IsMeasure && Measure != null)
			{
				annotation.Data = LannoDorMvxJsonConverter.Serialize(Measure.ToMeasureInfo());
			}
			else if (HasFillBehavior)
			{
				annotation.Data = LannoDorMvxJsonConverter.Serialize(new AnnotationInfo() { IsFilled = IsFilled });
			}

			annotation.IsOnLatestRevision = IsOnLatestRevision;

			return annotation;
		}

		public Guid Id { get; set; }

		private Guid _layerId;
		public Guid LayerId
		{
			get => _layerId;
			set
			{
				// `LayerName` and `AnnotationContainerName` are looked up from `LayerId`, so their
				// notifications are raised by hand on every assignment.
				SetProperty(ref _layerId, value);
				RaisePropertyChanged(() => LayerName);
				RaisePropertyChanged(() => AnnotationContainerName);
			}
		}

		private AnnotationGroup _group;

		/// <summary>
		/// Only a real change of group applies the group colour and refreshes the names derived
		/// from it.
		/// </summary>
		public AnnotationGroup Group
		{
			get => _group;
			set
			{
				if (SetProperty(ref _group, value))
				{
					ApplyGroupValues(value);

					RaisePropertyChanged(() => GroupName);
					RaisePropertyChanged(() => AnnotationContainerName);
				}
			}
		}

		/// <summary>
		/// Compares colours as integers; if `Color` is still null the comparison fails, so the
		/// group colour is applied. A default or null group returns before `group` is read.
		/// </summary>
		private void ApplyGroupValues(AnnotationGroup group)
		{
			// Default or missing groups leave the annotation's colour alone.
			if (group?.IsDefault ?? true) return;

			var groupColor = group.GroupColor;
			if (groupColor != Color?.ToInt())
			{
				Color = groupColor.ToColor();
			}
		}

		/// <summary>
		/// Corners of the render box; `ToLocalPosition` and `ToWorldPosition` use `TopLeftPoint` as
		/// the origin of local coordinates.
		/// </summary>
		public Point TopLeftPoint => RenderBoundingBox?.TopLeft();
		public Point BottomRightPoint => RenderBoundingBox?.BottomRight();


		public Point GetRotationHandlePoint(int extraOffset)
		{
			// Rotates into page orientation so the handle sits below the box as seen on screen,
			// then maps back into sheet coordinates.
			var matrix = Matrix<double>.Build.DenseIdentity(3);
			matrix.Rotate(DocumentRotation.DegreesToRadians());
			var bounds = matrix.Transform(SelectionBoundingBox);
			var center = new Point(bounds.Center().X, bounds.Bottom);
			center.Y += extraOffset;
			// `extraOffset` is added in the rotated frame, so the handle moves away from the box
			// along the page's own vertical.
			return matrix.Inverse().Transform(center);
		}

		/// <summary>
		/// Owners see the layer name; others see the owner and layer label from the layer view
		/// model. "---" stands for no layer or an unnamed layer.
		/// </summary>
		public virtual string LayerName
		{
			get
			{
				var layer = Layer;
				return layer is null ? "---" : (layer.IsOwner ? layer.Name ?? "---" : layer.OwnerAndLayer);
			}
		}

		public string GroupName => Group is { IsDefault: false } ? Group?.GroupName : "---";
		/// <summary>
		/// While measure groups are being changed the container is the group; otherwise it is the
		/// layer.
		/// </summary>
		public string AnnotationContainerName => AnnotationService.Mode is EditionMode.ChangingMeasureGroup ? GroupName : LayerName;

		private Guid _documentId;
		public Guid DocumentId
		{
			get => _documentId;
			set => SetProperty(ref _documentId, value);
		}

		private string _documentName;
		public string DocumentName
		{
			get => _documentName;
			set => SetProperty(ref _documentName, value);
		}

		private Guid _projectId;
		public Guid ProjectId
		{
			get => _projectId;
			set => SetProperty(ref _projectId, value);
		}

		private Guid _ownerId;
		public Guid OwnerId
		{
			get => _ownerId;
			set => SetProperty(ref _ownerId, value);
		}

		/// <summary>
		/// False when no account is signed in, since the account id is then null.
		/// </summary>
		public bool IsOwner => _accountService.Account?.Id == OwnerId;
		/// <summary>
		/// Other owners are looked up among the layer's project users, with `OwnerId` passed as the
		/// fallback for users no longer listed.
		/// </summary>
		public string OwnerName => IsOwner ? _accountService.Account.FullName : Layer?.UsersInProject?.FirstOrFormerUser(u => u.UserId == OwnerId, OwnerId)?.FullName;

		public string OwnerAndLayer
		{
			get
			{
				// Issues show their creator or the localized former-user text. Others show "owner
				// (layer)" except on public or private default layers, where only the owner name
				// appears.
				return IsIssue ? Issue.CreatedBy?.FullName ?? FormerUserName : Layer is not null && !Layer.IsPublicDefault && !Layer.IsPrivateDefault ? OwnerName + " (" + Layer.Name + ")" : OwnerName ?? string.Empty;
			}
		}

		/// <summary>
		/// Worked case for the cleanup below: an area measure with two points becomes a line
		/// measure and is kept, while one with a single point becomes a line measure and is then
		/// removed.
		/// </summary>
		private bool _canBeModified;
		public bool CanBeModified
		{
			get => _canBeModified;
			set
			{
				// Runs only on the transition from editable to locked, where incomplete measures
				// are repaired or dropped.
				if (_canBeModified && !value)
				{
					if (IsMeasure)
					{
						var points = Strokes.FirstOrDefault()?.Points ?? new Point[] { };
						// An area needs three points; with fewer it is downgraded to a line, and
						// with fewer than two it is removed.
						if (AnnotationType == AnnotationType.MeasureArea && points.Length < 3)
						{
							SkipSaveOnTouchEnd = false;
							AnnotationType = AnnotationType.MeasureLine;
							// After the type change the measure groups are refreshed so the group
							// totals reflect a line, not an area.
							AnnotationService.UpdateMeasureGroups(null, Group?.Id);
						}

						if (points.Length < 2)
						{
							AnnotationService.RemoveAnnotation(this);
						}
					}
				}

				_canBeModified = value;
			}
		}

		private string _text;
		public string Text
		{
			get => _text;
			set
			{
				if (SetProperty(ref _text, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		private Photo[] _photos;
		public Photo[] Photos
		{
			get => _photos;
			set
			{
				if (SetProperty(ref _photos, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		private IssueTracking.IssueModel _issue;
		public IssueTracking.IssueModel Issue
		{
			get => _issue;
			set
			{
				// Issues always redraw in the "Main" context, whatever
				// `AnnotationManagerContextId` holds.
				if (SetProperty(ref _issue, value))
					AnnotationManager.Draw(Id, "Main");
			}
		}

		private StampInfo _stamp;

		public StampInfo Stamp
		{
			get => _stamp;
			set
			{
				if (SetProperty(ref _stamp, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		/// <summary>
		/// Requires `Stamp`; user stamps need `UserId` and project stamps need `ProjectId`. Any
		/// other stamp type yields null without calling the service.
		/// </summary>
		public async Task<string?> GetStampUrl()
		{
			var stampInfo = Stamp!;
			return stampInfo.Type switch
			{
				StampType.UserStamp => await StampService.GetUserStampUrl(stampInfo.UserId!.Value, stampInfo.StampId),
				StampType.ProjectStamp => await StampService.GetProjectStampUrl(
					stampInfo.ProjectId!.Value,
					stampInfo.StampId),
				StampType.LannoDorStamp => await StampService.GetDefaultStampUrl(stampInfo.StampId),
				_ => null
			};
		}

		private HyperlinkInfo _hyperlinkInfo;
		public HyperlinkInfo HyperlinkInfo
		{
			get => _hyperlinkInfo;
			set => SetProperty(ref _hyperlinkInfo, value);
		}

		private TextInfo _textInfo;
		public TextInfo TextInfo
		{
			get => _textInfo;
			set => SetProperty(ref _textInfo, value);
		}

		private WorkflowPinInfo _workflowPinInfo;
		public WorkflowPinInfo WorkflowPinInfo
		{
			get => _workflowPinInfo;
			set => SetProperty(ref _workflowPinInfo, value);
		}

		/// <summary>
		/// The setter recomputes `CanNavigate` on every assignment, even an unchanged one, and
		/// reads `_hyperlinkInfo`, so `HyperlinkInfo` must be set first.
		/// </summary>
		private Guid? _hyperlinkTargetDocumentId;
		public Guid? HyperlinkTargetDocumentId
		{
			get => _hyperlinkTargetDocumentId;
			set
			{
				SetProperty(ref _hyperlinkTargetDocumentId, value);
				// External document links stay navigable without a resolved target; other links
				// need one.
				CanNavigate = _hyperlinkTargetDocumentId != null || _hyperlinkInfo.Type == HyperlinkInfoType.DocumentExternalHyperlink;
			}
		}

		private bool _canNavigate;
		public bool CanNavigate
		{
			get => _canNavigate;
			set
			{
				// The redraw follows the navigable state, so the drawn link reflects whether a
				// target is available.
				if (SetProperty(ref _canNavigate, value))
				{
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
				}
			}
		}

		/// <summary>
		/// These capability flags are read by callers deciding which commands to offer. Issues may
		/// be deleted only while still temporary, and counts, measure texts and workflow pins can
		/// never be copied.
		/// </summary>
		public bool CannotBeCopied => IsCount || AnnotationType == AnnotationType.MeasureText || AnnotationType == AnnotationType.WorkflowPin;

		public bool CannotBeDeleted => IsIssue && !IsTemporary;

		public bool CannotChangeLayer => IsIssue;

		public bool CannotBeClosed => IsIssue;

		public bool CannotBeReopened => IsIssue;

		/// <summary>
		/// Owners can always edit; others only when the service allows editing other users'
		/// annotations.
		/// </summary>
		public bool CanEdit => IsOwner || AnnotationService.CanEditOtherAnnotations;

		/// <summary>
		/// The first matching rule wins; editing modes restrict which annotation types remain
		/// shown.
		/// </summary>
		public bool ShouldBeShown
		{
			get
			{
				if (AnnotationService.Mode == EditionMode.MultipleSelection)
				{
					return true;
				}

				if (AnnotationService.Mode == EditionMode.Edition && !AnnotationService.IsCountMode && !AnnotationService.IsMeasureMode)
				{
					return true;
				}

				// Shows plain editable annotations in any mode not otherwise listed: the rule
				// fails for counts, measure texts, issues, non-editable annotations, while count
				// mode is on, or while a group or layer is being changed.
				if (!(IsCount || AnnotationType == AnnotationType.MeasureText || AnnotationService.IsCountMode ||
					  IsIssue || AnnotationService.Mode == EditionMode.ChangingMeasureGroup ||
					  AnnotationService.Mode == EditionMode.ChangingAnnotationLayer ||
					  AnnotationService.Mode == EditionMode.ChangingAnnotationPublicLayer || !CanEdit))
				{
					return true;
				}

				if (AnnotationService.Mode == EditionMode.Edition && AnnotationService.IsCountMode && IsCount)
				{
					return true;
				}

				if (AnnotationService.Mode == EditionMode.Edition && AnnotationService.IsMeasureMode && IsMeasure)
				{
					return true;
				}

				if (AnnotationService.Mode == EditionMode.ChangingAnnotationLayerForCount &&
					AnnotationService.IsCountMode && IsCount)
				{
					return true;
				}

				if (AnnotationService.Mode == EditionMode.ChangingMeasureGroup &&
					IsMeasure && AnnotationType != AnnotationType.MeasureText && CanEdit)
				{
					return true;
				}

				// The last rule covers layer changes: only editable annotations that are neither
				// measures nor issues remain shown there.
				return (AnnotationService.Mode == EditionMode.ChangingAnnotationLayer ||
						AnnotationService.Mode == EditionMode.ChangingAnnotationPublicLayer) &&
					   !IsMeasure && !IsIssue && CanEdit;
			}
		}

		/// <summary>
		/// A filter hides an annotation first, regardless of every other rule; after that, both
		/// `ShouldBeShown` and the layer's own visibility must agree.
		/// </summary>
		public virtual bool IsVisible
		{
			get
			{
				if (IsHiddenByFilter)
				{
					return false;
				}

				var show = true;
				if (!ShouldBeShown || !(Layer?.IsVisible ?? false))
				{
					show = false;
				}

				// Annotations with no layer are always shown unless a filter hides them.
				return show || Layer is null;
			}
		}

		public bool IsHiddenByFilter { get; set; }

		/// <summary>
		/// Copied into the record by `ToAnnotation`; nothing in this class sets it.
		/// </summary>
		public bool IsOnLatestRevision { get; set; }

		private float _fontSize;
		public float FontSize
		{
			get => _fontSize;
			set
			{
				if (SetProperty(ref _fontSize, value))
				{
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
				}
			}
		}

		private float _initialScale;
		public float InitialScale
		{
			get => _initialScale;
			set
			{
				if (SetProperty(ref _initialScale, value))
				{
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
				}
			}
		}

		private bool _showBorder;
		public bool ShowBorder
		{
			get => _showBorder;
			// Unlike the other setters this one raises no change notification and redraws on every
			// assignment, even with the same value.
			set
			{
				_showBorder = value;
				AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		public bool IsMoving { get; set; }

		public bool IsRotating { get; set; }

		public bool IsResizing { get; set; }

		/// <summary>
		/// Zero-length deltas are ignored. `IsMoving` is set before the strokes are replaced,
		/// because the `Strokes` setter reads it to decide whether the redraw may be deferred;
		/// nothing here clears it again.
		/// </summary>
		public virtual void Move(Point delta)
		{
			if (delta.Hypotenuse() > 0f)
			{
				if (!IsMoving)
				{
					// The container animation state is switched on only at the first non-zero move
					// of a drag.
					AnnotationManager.SetContainersAnimationState(true, AnnotationManagerContextId);
				}
				IsMoving = true;
				MoveAnnotationStrokeByDelta(delta);
			}
		}

		/// <summary>
		/// Builds new `Stroke` and `Point` objects, so only `Points` is carried over to each new
		/// stroke, and point references held elsewhere keep their old positions. Setting `Strokes`
		/// redraws, and `Modified` records the time of the move.
		/// </summary>
		public void MoveAnnotationStrokeByDelta(Point delta)
		{
			Strokes = Strokes.Select(x => new Stroke
			{
				Points = x.Points.Select(p => new Point(p.X + delta.X, p.Y + delta.Y)).ToArray()
			}).ToArray();
			RaisePropertyChanged(() => Strokes);
			Modified = true;
		}

		/// <summary>
		/// Holds stroke and point indexes rather than a point reference, so `GetSelectedPoint`
		/// still resolves after `Strokes` is replaced by a move.
		/// </summary>
		private TouchedPoint _selectedPoint;

		public void SetSelectedPoint(TouchedPoint point)
		{
			_selectedPoint = point;
		}

		public TouchedPoint GetSelectedPointInfo()
		{
			return _selectedPoint;
		}

		public Point GetSelectedPoint() => _selectedPoint == null ? null : Strokes.ElementAt(_selectedPoint.StrokeIndex).Points.ElementAt(_selectedPoint.PointIndex);

		private AccessoryOrientation _accessoryOrientation;
		public AccessoryOrientation AccessoryOrientation
		{
			get => _accessoryOrientation;
			// Repositions the accessory at a copy of the first point on every assignment; it
			// raises no change notification.
			set
			{
				_accessoryOrientation = value;
				AnnotationService.SetAccessoryPosition(new Point(GetFirstPoint()), AccessoryOrientation);
			}
		}

		private bool _accessoryShown;
		public bool AccessoryShown
		{
			get => _accessoryShown;
			set
			{
				if (SetProperty(ref _accessoryShown, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		/// <summary>
		/// Appends nine copies of the top-left point, forced past the duplicate check in
		/// `AppendPoint`, which are the minimum `CanBeDrawn` asks of shapes; Text then grows to 20
		/// by 20 through handle 8.
		/// </summary>
		public void AddResizeHandles(Point leftTop)
		{
			AddStroke(false);
			for (var i = 0; i < 9; i++)
			{
				AddPoint(new Point(leftTop.X, leftTop.Y), true);
			}

			if (AnnotationType == AnnotationType.Text)
			{
				ResizeFromBottomRight(new Size(DefaultTextAnnotationSize, DefaultTextAnnotationSize));
			}
		}

		/// <summary>
		/// Rebuilds the nine-point grid after dragging one handle. Fewer than nine points, or any
		/// null argument, makes it a no-op. Only the edges belonging to the dragged handle move,
		/// minimum sizes are applied per edge, and rotation compensation follows.
		/// </summary>
		public void ResizeFromHandle(TouchedPoint handle, Point point, bool draw = true, bool useMinimumSize = true)
		{
			var stroke = Strokes.FirstOrDefault();
			var p = stroke?.Points;
			if (handle is null || point is null || stroke is null || p is null || p.Length < 9)
				return;

			IsResizing = true;
			var currentHandleIndex = handle.PointIndex;
			// GrabOffset is the gap between the stored point and the drawn handle, set when
			// expanded or unscaled handles are hit, so the handle does not jump to the finger.
			point += handle.GrabOffset;
			var initialBox = Rectangle.FromStrokes(new List<Stroke> { stroke });

			var isUpperHandle = IsUpperHandle(currentHandleIndex);
			var isLowerHandle = IsLowerHandle(currentHandleIndex);
			var isLeftHandle = IsLeftHandle(currentHandleIndex);
			var isRightHandle = IsRightHandle(currentHandleIndex);

			// These are the stroke's own point objects 0 and 8, so `Set` writes into the stroke at
			// once, before the loop below rewrites all nine. Example: box (0,0)-(100,100) with
			// handle 2 dragged to (150,-20) gives top -20 and right 150, while left and bottom
			// stay.
			var northWest = GetNorthWestPoint();
			var southEast = GetSouthEastPoint();

			northWest.Set(isLeftHandle ? point.X : northWest.X, isUpperHandle ? point.Y : northWest.Y);
			southEast.Set(isRightHandle ? point.X : southEast.X, isLowerHandle ? point.Y : southEast.Y);

			var left = northWest.X;
			var top = northWest.Y;
			var right = southEast.X;
			var bottom = southEast.Y;
			var width = right - left;
			var height = bottom - top;
			// While the shape is first being drawn, the minimum size is not enforced so a drag can
			// start from a single point.
			var shouldSkipMinimumSize = _state == AnnotationState.BeingDrawn;

			// Arcs keep equal sides, so the width always follows the height
			if (AnnotationType == AnnotationType.Arc)
			{
				width = height;
				// Keep the right edge in place when a left handle is dragged
				if (isLeftHandle && !shouldSkipMinimumSize)
				{
					left = right - width;
				}
			}

			// Text and ArrowText are shapes with accessories and are exempt; the minimum keeps
			// other shapes from collapsing under the handles.
			if ((HasShapeBehavior && !HasAccessoryBehavior) && useMinimumSize)
			{

				var minSize = GetMinimumResizeSize();
				if (isLeftHandle && minSize > width &&
					!shouldSkipMinimumSize)
				{
					// Pins the right edge when a left handle is dragged below the minimum, so the
					// shape grows leftwards rather than jumping.
					left = right - (int)minSize;
					width = right - left;
				}

				if (isRightHandle && minSize > width &&
					!shouldSkipMinimumSize)
				{
					// Right and lower handles only widen or heighten; the left and top edges stay,
					// so a 10-wide shape with a 25 minimum becomes 25 wide from the same left
					// edge.
					width = (int)minSize;
				}

				if (isUpperHandle && minSize > height &&
					!shouldSkipMinimumSize)
				{
					top = bottom - (int)minSize;
					height = bottom - top;
				}

				if (isLowerHandle && minSize > height &&
					!shouldSkipMinimumSize)
				{
					height = (int)minSize;
				}
			}

			for (var i = 0; i < 9; i++)
			{
				// Nine handles form a 3x3 grid: index % 3 picks column 0..2 and index / 3 picks
				// row; for width 100, i = 5 gives x = left + 100 and y = top + 50.
				var newX = (int)(left + (i % 3) / 2f * width);
				var newY = (int)(top + ((i / 3) % 3) / 2f * height);
				p[i].Set(newX, newY);
			}

			// The grid is rebuilt around the unrotated box, so the strokes are shifted to keep the
			// rotated shape visually anchored while its centre moves.
			RepositionForRotatedResize(initialBox, new Rectangle(left, top, left + width, top + height));
			Modified = true;

			if (draw)
				AnnotationManager.Draw(Id, AnnotationManagerContextId);
		}

		private void RepositionForRotatedResize(Rectangle previousBounds, Rectangle newBounds)
		{
			var angle = Rotation.DegreesToRadians();
			var cos = Math.Cos(angle);
			var sin = Math.Sin(angle);
			var resultPreviousX = newBounds.Center().X - previousBounds.Center().X;
			var resultPreviousY = newBounds.Center().Y - previousBounds.Center().Y;
			var rotatedDeltaX = cos * resultPreviousX - sin * resultPreviousY;
			var rotatedDeltaY = cos * resultPreviousY + sin * resultPreviousX;
			// Applies (I - R) to the rotated centre shift; at Rotation 0, cos is 1 and sin is 0,
			// so the delta is zero and nothing moves.
			var rotatedDelta = new Point(
				Math.Round((-cos + 1) * rotatedDeltaX - sin * rotatedDeltaY),
				Math.Round((-cos + 1) * rotatedDeltaY + sin * rotatedDeltaX)
			);
			MoveAnnotationStrokeByDelta(rotatedDelta);
		}

		private float GetMinimumResizeSize()
		{
			var hasNoMinimumSize = AnnotationType == AnnotationType.Hyperlink || AnnotationType == AnnotationType.Arc;
			// The minimum is 25 view units converted to sheet units; at Scale 0.5 it is 25 / 0.5 *
			// 0.5 = 25.
			var minSize = (25 / Scale) * MinimumResizeMatchRadiusFactor;
			return hasNoMinimumSize ? 0 : minSize;
		}

		/// <summary>
		/// Scales the first stroke's points about the centre of their extremes, flooring each
		/// coordinate; scale 2 about (100,100) moves (110,90) to (120,80). The points are changed
		/// in place, which does not go through the `Strokes` setter, so the redraw is requested
		/// here when `draw` is true.
		/// </summary>
		public void ResizeFromCenter(double scale, bool draw = true)
		{
			if (!IsResizable ||
				Strokes.None())
				return;

			var stroke = Strokes.FirstOrDefault();
			var points = stroke?.Points.Safe().ToArray();

			if (points is null or { Length: 0 } || !CanResizeWithinConstraints(scale))
			{
				return;
			}

			var center = GetCenterPoint(points);

			IsResizing = true;
			foreach (var point in points)
			{
				point.X = (int)Math.Floor(scale * (point.X - center.X) + center.X);
				point.Y = (int)Math.Floor(scale * (point.Y - center.Y) + center.Y);
			}
			Modified = true;

			if (draw)
				AnnotationManager.Draw(Id, AnnotationManagerContextId);
		}

		/// <summary>
		/// Only shrinking is limited: a scale below 1 is refused once either side of the bounding
		/// box is at or below the minimum size.
		/// </summary>
		private bool CanResizeWithinConstraints(double scale)
		{
			if (scale < 1)
			{
				var bbSize = BoundingBox.Size;
				float minSize = GetMinimumResizeSize();
				if (bbSize.Width <= minSize ||
					bbSize.Height <= minSize)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Centre of the axis-aligned extremes, not the mean of the points.
		/// </summary>
		private Point GetCenterPoint(IEnumerable<Point> points)
		{
			var xPoints = points.Select(p => p.X).ToArray();
			var minX = xPoints.Min();
			var maxX = xPoints.Max();

			var yPoints = points.Select(p => p.Y).ToArray();
			var minY = yPoints.Min();
			var maxY = yPoints.Max();

			return new Point((maxX - minX) / 2 + minX, (maxY - minY) / 2 + minY);
		}

		public void ResizeFromBottomRight(Size size, bool center = false, bool draw = true)
		{
			// The caller's selected handle is saved and restored, because this resize selects
			// handle 8 on its own.
			var previousPoint = _selectedPoint != null ? new TouchedPoint(_selectedPoint.AnnotationId, _selectedPoint.StrokeIndex, _selectedPoint.PointIndex, 1) : null;
			var currentPoint = new TouchedPoint(Id, 0, 8);
			SetSelectedPoint(currentPoint);
			var destination = new Point(Strokes.First().Points[8]);
			destination.X += (int)size.Width;
			destination.Y += (int)size.Height;

			// Example: a 20 by 20 size with centring moves the strokes by (-10,-10) and the
			// destination by +10 net, so the box grows 10 on every side.
			if (center)
			{
				// Centring shifts the shape up and left by half the size, so it grows equally in
				// every direction.
				MoveAnnotationStrokeByDelta(new Point(-(size.Width / 2f), -(size.Height / 2f)));
				destination.X -= (int)(size.Width / 2f);
				destination.Y -= (int)(size.Height / 2f);
			}
			ResizeFromHandle(currentPoint, destination, draw);
			IsResizing = false;
			SetSelectedPoint(previousPoint);
		}

		/// <summary>
		/// Writes the rectangle's top-left into point 0 directly and drags handle 8 to its
		/// bottom-right. The selection is cleared afterwards, not restored.
		/// </summary>
		public void SetHandlesFromRectangle(Rectangle rect, bool draw = true)
		{
			GetFirstPoint().X = rect.TopLeft().X;
			GetFirstPoint().Y = rect.TopLeft().Y;
			var point = new Point(rect.BottomRight());
			var handle = new TouchedPoint(Id, 0, 8);
			SetSelectedPoint(handle);
			// Minimum size is skipped so a given rectangle is applied exactly.
			ResizeFromHandle(handle, point, draw, false);
			SetSelectedPoint(null);
		}

		/// <summary>
		/// Moves one stored point in place without rebuilding the grid or checking minimum sizes;
		/// the rotation compensation then compares the boxes of all strokes before and after.
		/// </summary>
		public void MoveSelectedPoint(Point p)
		{
			var info = GetSelectedPointInfo();

			if (info is null)
				return;

			var initialBox = Rectangle.FromStrokes(Strokes);
			Strokes.ElementAt(info.StrokeIndex).Points.ElementAt(info.PointIndex).X = p.X;
			Strokes.ElementAt(info.StrokeIndex).Points.ElementAt(info.PointIndex).Y = p.Y;
			var result = Rectangle.FromStrokes(Strokes);
			RepositionForRotatedResize(initialBox, result);
			AnnotationManager.Draw(Id, AnnotationManagerContextId);
			Modified = true;
		}

		private AnnotationState _state;
		public AnnotationState State
		{
			get => _state;
			set => SetProperty(ref _state, value);
		}

		public void SetState(AnnotationState value, bool redraw = true)
		{
			// Visuals change only when crossing between Unselected and a selected state;
			// Initialized counts as not selected.
			var switchingVisuals =
				(value is not (AnnotationState.Initialized or AnnotationState.Unselected) &&
				 State is AnnotationState.Unselected) ||
				(value is AnnotationState.Unselected && State is not AnnotationState.Unselected);


			// When a freehand light area finishes drawing in the main editor, its outline is
			// resampled and saved at once.
			if (AnnotationManagerContextId == "Main" && AnnotationType == AnnotationType.FreeLightArea && _state == AnnotationState.BeingDrawn && value != AnnotationState.BeingDrawn)
			{
				// Segment length is 150 view units at the initial scale; at InitialScale 2
				// segments are 75 units, rounded up to 76.
				var drawingResolution = 150f / InitialScale;

				// Resample the outline into segments of equal length
				var prunedPoints = Line.AllEqual(GetLines().ToArray(), (int)drawingResolution + 1);
				Strokes.FirstOrDefault().Points = Line.ToPoints(prunedPoints);

				AnnotationService.AddOrUpdate(ToAnnotation(), false).FireAndForget();
			}

			// `State` is updated before selection is signalled, so handlers reading `IsSelected`
			// already see the new value.
			State = value;

			if (value is not AnnotationState.Unselected && switchingVisuals)
			{
				AnnotationManager.SelectAnnotation(Id, AnnotationManagerContextId);
				RaiseIsSelectedPropertyChanged();
			}
			else if (value is AnnotationState.Unselected && switchingVisuals)
			{
				AnnotationManager.UnselectAnnotation(Id, AnnotationManagerContextId);
				RaiseIsSelectedPropertyChanged();
			}

			// Callers updating many annotations can pass `redraw` false and draw once themselves.
			if (redraw)
				AnnotationManager.Draw(Id, AnnotationManagerContextId);
		}

		/// <summary>
		/// Forwards the notification to `Measure` so listeners bound to the measure also learn that
		/// selection changed; `IsSelectedChanged` is driven by this event.
		/// </summary>
		private void RaiseIsSelectedPropertyChanged()
		{
			RaisePropertyChanged(nameof(IsSelected));
			Measure?.RaisePropertyChanged(nameof(IsSelected));
		}

		/// <summary>
		/// Example: a pointer straight right of the centre gives atan2 0, so -90 degrees plus the
		/// document rotation; the `Rotation` setter then reduces the result by 360 remainder.
		/// </summary>
		internal void RotateTo(Point worldPoint)
		{
			var center = RenderBoundingBox.Center();
			var diff = new Point(worldPoint.X - center.X, worldPoint.Y - center.Y);
			// Subtracts a quarter turn so a pointer straight below the centre gives rotation 0,
			// matching the handle placed under the box.
			var rotation = Math.Atan2(diff.Y, diff.X) - Math.PI / 2;
			Rotation = (float)rotation.RadiansToDegrees() + DocumentRotation;
			RaisePropertyChanged(() => Strokes);
			Modified = true;
		}

		private Count _countInfo;
		public Count CountInfo
		{
			get => _countInfo;
			set => SetProperty(ref _countInfo, value);
		}

		private IWellknown _wellKnown;
		public virtual IWellknown WellKnown
		{
			get => _wellKnown;
			set => SetProperty(ref _wellKnown, value);
		}

		private AnnotationType _annotationType;
		public AnnotationType AnnotationType
		{
			get => _annotationType;
			set => SetProperty(ref _annotationType, value);
		}

		private float _thickness;
		public float Thickness
		{
			get => _thickness;
			set
			{
				if (SetProperty(ref _thickness, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		/// <summary>
		/// `_lineStyle` is the current style, `_storedLineStyle` the raw value as loaded, and
		/// `_lineStyleChanged` picks which of the two `ToAnnotation` writes.
		/// </summary>
		private LineStyle _lineStyle;
		private int? _storedLineStyle;
		private bool _lineStyleChanged;
		public LineStyle LineStyle
		{
			get => _lineStyle;
			set
			{
				// Marked changed even when the same style is assigned again, so from then on the
				// mapped style is written rather than the raw stored value.
				_lineStyleChanged = true;
				if (SetProperty(ref _lineStyle, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		/// <summary>
		/// Loads the persisted line style and clears the dirty flag,
		/// so the next ToAnnotation call writes the stored value back.
		/// </summary>
		public void RestoreStoredLineStyle(int storedLineStyle)
		{
			_storedLineStyle = storedLineStyle;
			_lineStyleChanged = false;
			// Sets the field through `SetProperty` with the property name, so bindings update but
			// no redraw is requested.
			SetProperty(ref _lineStyle, LineStyleRules.FromStored(storedLineStyle), nameof(LineStyle));
		}

		public bool TakesLineStyle => LineStyleRules.TakesLineStyle(AnnotationType);

		private Stroke[] _strokes = { };
		/// <summary>
		/// Only replacing the array triggers this setter; in-place edits to points, as in
		/// `ResizeFromHandle` or `AppendPoint`, bypass it and request their own draws.
		/// </summary>
		public Stroke[] Strokes
		{
			get => _strokes;
			set
			{
				if (SetProperty(ref _strokes, value))
				{
					// While moving, redraws may be deferred; otherwise the hit-test shape needs a
					// synchronous redraw.
					var redrawHitTestShape = !IsMoving;
					var redrawSynchronously = HasAccessoryBehavior || redrawHitTestShape;
					AnnotationManager.Draw(Id, AnnotationManagerContextId, redrawSynchronously);
				}
			}
		}

		private Rectangle _renderBoundingBox;
		/// <summary>
		/// Bounds used as the rotation pivot; falls back to the bounding box.
		/// </summary>
		public Rectangle RenderBoundingBox
		{
			// Assigned from outside when the drawn shape's bounds differ from the stroke bounds;
			// reads fall back to `BoundingBox` while it is null.
			get => _renderBoundingBox ?? BoundingBox;
			set
			{
				_renderBoundingBox = value;
			}
		}

		public bool HasRenderBoundingBox => _renderBoundingBox != null;

		/// <summary>
		/// Empty when there is no stroke or the first stroke has no points; otherwise the union of
		/// all stroke boxes. Example padding for pins at Scale 0.5: 12 / 0.5 = 24 units.
		/// </summary>
		public Rectangle BoundingBox
		{
			get
			{
				if (Strokes is not { Length: >= 1 } || Strokes.ElementAt(0).Points is not { Length: >= 1 })
				{
					return Rectangle.Empty();
				}

				if (HasUnscaledHandles)
				{
					// Icon-mode links use a fixed-size box around the centre, padded by 4 view
					// units.
					return Rectangle.FromStrokes(new[] { new Stroke(GetUnscaledShapeHandles()) }).Inflate((int)(4f / Scale));
				}

				var box = Rectangle.FromRectangles(Strokes.Select(x => x.BoundingBox).ToArray());
				// Pins and measures with arrows are padded by 12 view units so their icons or
				// arrowheads stay inside the box.
				return HasResourceBehavior || IsMeasureWithArrows ? box.Inflate((int)(12f / Scale)) : box;
			}
		}

		private bool IsStraightMeasure => AnnotationType == AnnotationType.MeasureLine || AnnotationType == AnnotationType.MeasureArea;
		public bool IsLineMeasure => AnnotationType == AnnotationType.MeasureLine || AnnotationType == AnnotationType.MeasureFreeLine;
		/// <summary>
		/// An area measure with two points or fewer is drawn like a line and gets arrows.
		/// </summary>
		public bool IsMeasureWithArrows => (AnnotationType == AnnotationType.MeasureText) || (AnnotationType == AnnotationType.MeasureLine) || (AnnotationType == AnnotationType.MeasureFreeLine) || (AnnotationType == AnnotationType.MeasureArea && Strokes.First().Points is { Length: <= 2 });

		private Rectangle _arrowTextBoundingBox;
		public Rectangle ArrowTextBoundingBox
		{
			// Never null on read, so `TouchBoundsAt` can test it without a check.
			get => _arrowTextBoundingBox ?? Rectangle.Empty();
			set => _arrowTextBoundingBox = value;
		}

		/// <summary>
		/// Keeps point 0 and spreads the other eight over the given text size, so width 200 and
		/// height 50 put point 8 at (left + 200, top + 50). It neither redraws nor sets `Modified`.
		/// </summary>
		public void UpdateBoundingBoxWithSize(float textWidth, float textHeight)
		{
			var points = Strokes.FirstOrDefault()?.Points;
			if (points is not { Length: > 0 } || points.Length < 9)
				return;

			var left = points[0].X;
			var top = points[0].Y;

			for (var i = 1; i < 9; i++)
			{
				var newX = (int)(left + (i % 3) / 2f * textWidth);
				var newY = (int)(top + ((i / 3) % 3) / 2f * textHeight);
				points[i].Set(newX, newY);
			}
		}

		/// <summary>
		/// These boxes are assigned from outside; `ExpandedTouchBoundingBox` and the touch tests
		/// skip the rotation and move boxes while they are null.
		/// </summary>
		public Rectangle WidgetBoundingBox { get; set; }

		public Rectangle RotationBoundingBox { get; set; }

		public Rectangle MoveBoundingBox { get; set; }

		public bool CanUseMoveHandle => IsResizable && CanRotate && AnnotationService.ShowAnnotationMoveHandle;

		public bool TouchesMoveHandle(Point point) => MoveBoundingBox != null && TouchBoundsAt(point, MoveBoundingBox);

		/// <summary>
		/// When `RotationBoundingBox` is null, `TouchBoundsAt` receives no explicit bounds and
		/// tests the selection box with its touch slack instead.
		/// </summary>
		public bool RetainsTouchAt(Point point) => TouchBoundsAt(point) || TouchBoundsAt(point, RotationBoundingBox) || TouchesMoveHandle(point) || FindHandleAt(point) != null;

		/// <summary>
		/// Lines, pencils and polylines can have a zero-width box, such as a vertical line, and
		/// still count as valid when they hold any point.
		/// </summary>
		public bool HasValidBounds => BoundingBox.Width > 0 && BoundingBox.Height > 0 || ((HasPencilBehavior || HasLineBehavior || HasPolylineBehavior) && Strokes?.FirstOrDefault()?.Points?.Length > 0);

		public virtual bool TouchBoundsAt(Point point, Rectangle otherBounds = null)
		{
			var bounds = otherBounds ?? SelectionBoundingBox;

			if (!HasValidBounds)
			{
				return false;
			}

			if (otherBounds is null && AnnotationType == AnnotationType.ArrowText && (ArrowTextBoundingBox?.Intersects(point) ?? false))
			{
				return true;
			}

			if (AnnotationType == AnnotationType.Arrow)
			{
				// Example: thickness 8 at `InitialScale` 1 inflates the box by 25 + 2 = 27 units.
				return bounds.Inflate(25 + (int)(Thickness / InitialScale / 4)).Intersects(point);
			}

			// Explicit bounds are tested exactly; the default selection box gets 10 view units of
			// touch slack.
			var inflateInPixels = otherBounds != null ? 0 : (int)(10f / Scale);
			return bounds.Inflate(inflateInPixels).Intersects(point);
		}

		/// <summary>
		/// Needs the full nine-point grid, reading points 0, 2, 6 and 8. Example threshold:
		/// thickness 2 at `InitialScale` 1 gives 80, which widens the rectangle's inner bands by 80
		/// units.
		/// </summary>
		public bool TouchShapeSide(Point point)
		{
			var topLeft = Strokes[0].Points[0];
			var topRight = Strokes[0].Points[2];
			var bottomLeft = Strokes[0].Points[6];
			var bottomRight = Strokes[0].Points[8];

			var threshold = Thickness * 40 / InitialScale;
			var quarterEdge = 1;
			// Only rectangles widen the inner side band by thickness; other shapes use 1, and
			// every band is then padded by 50.
			var shouldComputeThreshold = AnnotationType == AnnotationType.Rectangle ? (int)threshold : 1;
			var leftRectangle = new Rectangle(topLeft.X - quarterEdge, topLeft.Y - quarterEdge, bottomLeft.X + shouldComputeThreshold, bottomLeft.Y + quarterEdge).Inflate(50);
			var rightRectangle = new Rectangle(topRight.X - shouldComputeThreshold, topRight.Y - quarterEdge, bottomRight.X + quarterEdge, bottomRight.Y + quarterEdge).Inflate(50);
			var topRectangle = new Rectangle(topLeft.X - quarterEdge, topLeft.Y - quarterEdge, topRight.X + quarterEdge, topRight.Y + shouldComputeThreshold).Inflate(50);
			var bottomRectangle = new Rectangle(bottomLeft.X - quarterEdge, bottomLeft.Y - shouldComputeThreshold, bottomRight.X + quarterEdge, bottomRight.Y + quarterEdge).Inflate(50);

			return new[] { leftRectangle, rightRectangle, topRectangle, bottomRectangle }.Any(r => r.Intersects(point));
		}

		private Color _color;
		public Color Color
		{
			get => _color;
			set
			{
				// With a non-default group, any colour other than the group's is ignored.
				if (Group is not null && !Group.IsDefault && Group.GroupColor != value.ToInt())
				{
					return;
				}

				if (SetProperty(ref _color, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		private int _documentRotation;
		public int DocumentRotation
		{
			get => _documentRotation;
			set
			{
				// Changing the page rotation redraws, because rotation handles and the world
				// transforms depend on it.
				if (SetProperty(ref _documentRotation, value))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		private float _rotation;
		public float Rotation
		{
			get => _rotation;
			set
			{
				// Rotation is kept in (-360, 360) by the remainder; negative angles stay negative.
				if (SetProperty(ref _rotation, value % 360))
					AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}
		}

		/// <summary>
		/// Written to `Data` by `ToAnnotation` only for types with fill behaviour, and read back by
		/// the loading constructor.
		/// </summary>
		private bool _isFilled;

		public bool IsFilled
		{
			get => _isFilled;
			set => SetProperty(ref _isFilled, value);
		}

		private Size _documentSize;
		public Size DocumentSize
		{
			get => _documentSize;
			set => SetProperty(ref _documentSize, value);
		}
		/// <summary>
		/// Taken from the document's upscale ratio, with 1 when the document has none.
		/// </summary>
		public decimal DocumentUpscale { get; set; }

		/// <summary>
		/// Stroke units per drawing inch: the document's resolution (the mean of its XRes and YRes, in
		/// page pixels per inch) in the annotation viewport, which doubles the page.
		/// </summary>
		public decimal DocumentResolution { get; set; }

		/// <summary>
		/// Example: 150 by 150 page resolution gives (150 + 150) / 2 * 2 = 300 stroke units per
		/// inch.
		/// </summary>
		private static decimal ResolutionOf(Document document) => (document.XRes + document.YRes) / 2m * AnnotationsViewportScale;

		/// <summary>
		/// Hit-tests against the handles as drawn: unscaled or expanded grids for the primary
		/// stroke, stored points elsewhere. The match keeps the stored stroke and point indexes, so
		/// later resizes act on the real geometry.
		/// </summary>
		public TouchedPoint FindHandleAt(Point point)
		{
			// A cheap outer check with 2.5 match radii of padding before testing each handle.
			var padding = (int)(HandleMatchRadius * 2.5f);
			if (!SelectionBoundingBox.Inflate(padding).Intersects(point))
			{
				return null;
			}

			var matches = new List<TouchedPoint>();
			var unscaledHandles = GetHandlePoints();

			for (var strokeIndex = 0; strokeIndex < Strokes.Length; strokeIndex++)
			{
				var stroke = Strokes.ElementAt(strokeIndex);
				var isPrimaryStroke = strokeIndex == 0;
				var isUnscaled = isPrimaryStroke && unscaledHandles != null;
				var strokeBounds = isUnscaled && HasExpandedHandles ? HandleBoundingBox : stroke.BoundingBox;
				if (!strokeBounds.Inflate(padding).Intersects(point))
				{
					continue;
				}

				var handlePoints = isUnscaled ? unscaledHandles : stroke.Points;

				for (var pointIndex = 0; pointIndex < stroke.Points.Length; pointIndex++)
				{
					if (!PointIsAnHandle(pointIndex))
						continue;

					var aPoint = handlePoints[pointIndex];

					if (aPoint.TouchAt(point.X, point.Y, Scale, DeviceInfo.AnnotationHandleScale))
					{
						var delta = aPoint.Delta(point);
						// Records the offset from stored point to drawn handle so ResizeFromHandle
						// can keep the grab position.
						matches.Add(new TouchedPoint(Id, strokeIndex, pointIndex, (float)delta.Hypotenuse()) { GrabOffset = stroke.Points[pointIndex] - aPoint });
					}
				}
			}

			// With several handles under the finger, the nearest one wins.
			return matches.Any()
				? matches.OrderBy(tp => tp.Distance).FirstOrDefault()
				: null;
		}

		/// <summary>
		/// A square of the default font size in view units, centred on the first stroke; at Scale
		/// 0.5 each side is 64 / 0.5 = 128 units.
		/// </summary>
		public Point[] GetUnscaledShapeHandles()
		{
			var center = Rectangle.FromStrokes(new[] { Strokes.First() }).Center();
			var handleSize = DefaultTextFontSize / Scale;
			return GetGridPoints(Rectangle.FromPointAndSize(center, new Size(handleSize, handleSize)));
		}

		/// <summary>
		/// Example: a handle scale of 1 at Scale 1 gives a 25-unit radius and a 75-unit minimum
		/// spread.
		/// </summary>
		public float HandleMatchRadius => (25 * DeviceInfo.AnnotationHandleScale / Scale);
		public float MinimumHandleSpread => HandleMatchRadius * MinimumHandleSpreadMatchRadiusFactor;

		/// <summary>
		/// Small shapes get their handles spread over a larger grid so the handles stay far enough
		/// apart to grab.
		/// </summary>
		public bool HasExpandedHandles => State is AnnotationState.Selected or AnnotationState.BeingEdited &&
			HasShapeBehavior && CanResize && IsResizable && !HasUnscaledHandles && HasValidBounds &&
			(BoundingBox.Width < MinimumHandleSpread || BoundingBox.Height < MinimumHandleSpread);

		/// <summary>
		/// Both boxes grow symmetrically by `HandleSpreadPadding` only while handles are expanded,
		/// and are unchanged otherwise.
		/// </summary>
		public Rectangle HandleBoundingBox => ExpandToHandleSpread(BoundingBox);

		public Rectangle SelectionBoundingBox => ExpandToHandleSpread(RenderBoundingBox);

		public Size HandleSpreadPadding
		{
			get
			{
				if (!HasExpandedHandles)
					return Size.Empty;

				var bb = BoundingBox;
				var minimum = MinimumHandleSpread;
				// Half the shortfall goes to each side; a 30-wide box with a 90 spread gets 30 on
				// the left and right.
				return new Size(
					Math.Max(0, (minimum - bb.Width) * 0.5f),
					Math.Max(0, (minimum - bb.Height) * 0.5f));
			}
		}

		private Rectangle ExpandToHandleSpread(Rectangle box)
		{
			if (box is null || !HasExpandedHandles)
				return box;

			var padding = HandleSpreadPadding;
			return new Rectangle(box.Left - (int)padding.Width, box.Top - (int)padding.Height, box.Right + (int)padding.Width, box.Bottom + (int)padding.Height);
		}

		/// <summary>
		/// Returns a null or empty point array as it is, so callers must handle both.
		/// </summary>
		public Point[] GetHandlePoints()
		{
			var points = Strokes.FirstOrDefault()?.Points;
			if (points is null || points.Length == 0)
			{
				return points;
			}

			if (HasUnscaledHandles)
			{
				return GetUnscaledShapeHandles();
			}

			return HasExpandedHandles
				? GetGridPoints(HandleBoundingBox)
				: points;
		}

		/// <summary>
		/// Same 3x3 layout as `ResizeFromHandle`: row from index / 3, column from index % 3, at 0,
		/// half and full width.
		/// </summary>
		private static Point[] GetGridPoints(Rectangle box)
		{
			var gridPoints = new Point[9];
			for (var i = 0; i < 9; i++)
			{
				var x = (int)(box.Left + (i % 3) / 2f * box.Width);
				var y = (int)(box.Top + ((i / 3) % 3) / 2f * box.Height);
				gridPoints[i] = new Point(x, y);
			}
			return gridPoints;
		}

		public bool PointIsAnHandle(int handlePointIndex)
		{
			// Lines, polylines, pins and other non-shape types treat every stored point as a
			// handle.
			if (!HasShapeBehavior && !IsCount)
			{
				return true;
			}

			// Index 4 is the grid centre and is never a handle for shapes or counts.
			if (handlePointIndex == 4)
			{
				return false;
			}

			if (AnnotationType != AnnotationType.Hyperlink && AnnotationType != AnnotationType.Arc)
			{
				return true;
			}

			// Links and arcs use corners only; the edge midpoints are not handles.
			if (handlePointIndex == 1 || handlePointIndex == 3 || handlePointIndex == 5 || handlePointIndex == 7)
			{
				return false;
			}

			return true;
		}

		public bool CanRedoPoint => _undonePoints.Count > 0;

		/// <summary>
		/// Holds points removed by `UndoPoint`, newest on top, until `RedoPoint` restores them or
		/// `AddPoint` clears them.
		/// </summary>
		private readonly Stack<Point> _undonePoints = new();
		public void AddPoint(Point point, bool forceAdd = false)
		{
			if (AppendPoint(point, forceAdd))
			{
				// A new point starts a new history, so redo is cleared; redo itself passes through
				// AppendPoint and keeps its stack.
				_undonePoints.Clear();
			}
		}

		/// <summary>
		/// Expects at least one stroke with a point; the removed point object itself is pushed, so
		/// redo restores the same instance.
		/// </summary>
		public void UndoPoint()
		{
			_undonePoints.Push(Strokes.Last().Points.Last());
			RemoveLastPoint();
		}

		/// <summary>
		/// Redo forces the append, so a point equal to its predecessor is restored too. Measures
		/// need a `Group` here, since its id is read directly, and area measures recount their
		/// pixels first.
		/// </summary>
		public void RedoPoint()
		{
			if (_undonePoints.Count == 0)
				return;

			AppendPoint(_undonePoints.Pop(), true);

			if (IsMeasure)
			{
				if (AnnotationType == AnnotationType.MeasureArea)
				{
					AnnotationManager.CountPixelsForArea(CancellationToken.None, this.Id, AnnotationManagerContextId);
				}

				AnnotationService.UpdateMeasureGroups(null, Group.Id);
			}

		}

		/// <summary>
		/// Returns true only when a point was appended. A stroke is created only for forced adds.
		/// The duplicate check compares with the last point of the first stroke, while the point is
		/// appended to the last stroke; the very first point also seeds `PreviousX` and
		/// `PreviousY`.
		/// </summary>
		private bool AppendPoint(Point point, bool forceAdd)
		{
			if (Strokes.FirstOrDefault() is null)
			{
				if (forceAdd)
				{
					Strokes = new[]
					{
						new Stroke(),
					};
				}
				else
				{
					return false;
				}
			}

			if (!Strokes.SelectMany(s => s.Points).Any())
			{
				PreviousX = point.X;
				PreviousY = point.Y;
			}
			else
			{
				var latest = Strokes.First().Points.Last();
				var delta = point.Delta(latest);

				// Repeated identical points are dropped unless forced, as the handle grid needs
				// nine equal points.
				if (delta.Hypotenuse() == 0 && !forceAdd)
				{
					return false;
				}
			}

			Strokes.Last().Points = Strokes.Last().Points.Concat
			(
				new[]
				{
					point
				}
			).ToArray();

			// Measures redraw here only from three points, and area measures never; they are
			// redrawn through measure group updates.
			if (!IsMeasure || (Strokes.First().Points.Length >= 3 && AnnotationType != AnnotationType.MeasureArea))
			{
				AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}

			Modified = true;
			return true;
		}

		/// <summary>
		/// Creates a stroke only when none exists and `allowMultipleStroke` is false; passing true
		/// adds nothing here. Measures refresh their group in either case, which requires `Group`.
		/// </summary>
		public void AddStroke(bool allowMultipleStroke = false)
		{
			if (!allowMultipleStroke)
			{
				if (Strokes is not { Length: > 0 })
				{
					Strokes = Enumerable.Concat(new Stroke[] { }, new[]
					{
						new Stroke()
					}).ToArray();
				}
			}

			if (IsMeasure)
			{
				AnnotationService.UpdateMeasureGroups(null, this.Group.Id);
			}
		}


		/// <summary>
		/// Drops the last point of the last stroke. An emptied stroke clears all strokes; in the
		/// main editor the tool goes back to the same type so the next tap starts a fresh drawing.
		/// </summary>
		public void RemoveLastPoint()
		{
			Strokes.Last().Points = Strokes.Last().Points.Take(Strokes.Last().Points.Length - 1).ToArray();

			// If the stroke becomes empty, put the state back to Initialized so that it can be deleted.
			if (Strokes.Last().Points.Length == 0)
			{
				var isMainEditor = AnnotationManagerContextId == "Main";
				// Inside the main editor the emptied annotation goes back to Initialized; in other
				// contexts it stays in drawing.
				State = isMainEditor ? AnnotationState.Initialized : AnnotationState.BeingDrawn;
				Strokes = new Stroke[] { };
				if (isMainEditor)
				{
					AnnotationService.AnnotationSelectedState = AnnotationToolState.Selected;
					AnnotationService.AnnotationSelectedType = AnnotationType;
				}
				AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}

			if (IsMeasure)
			{
				if (AnnotationType == AnnotationType.MeasureArea)
				{
					AnnotationManager.CountPixelsForArea(CancellationToken.None, this.Id, AnnotationManagerContextId);
				}

				AnnotationService.UpdateMeasureGroups(null, this.Group.Id);
			}
			else
			{
				AnnotationManager.Draw(Id, AnnotationManagerContextId);
			}

			Modified = true;
		}

		/// <summary>
		/// Current view scale of this context; the view-unit conversions in this class divide by
		/// it.
		/// </summary>
		public float Scale => AnnotationManager?.GetScale(AnnotationManagerContextId) ?? 0;

		public bool CanBeDrawn
		{
			get
			{
				// Shapes need the full nine-point grid before drawing; pencils, polylines and pins
				// need one point, others two.
				var minimumPoints = (HasPencilBehavior || HasPolylineBehavior) ? 1 : HasResourceBehavior ? 1 : HasShapeBehavior ? 9 : 2;
				// A missing `Color` also blocks drawing, even when enough points exist.
				return (Strokes?.Any() ?? false) && Strokes.ElementAt(0).Points.Length >= minimumPoints && Color != null;
			}
		}

		public Point GetFirstPoint() => Strokes?.ElementAtOrDefault(0)?.Points?.ElementAtOrDefault(0);

		public Point GetNorthWestPoint() => GetFirstPoint();

		/// <summary>
		/// Handle 8 is the bottom-right of the grid; null when the first stroke has fewer than nine
		/// points.
		/// </summary>
		public Point GetSouthEastPoint() => Strokes?.ElementAtOrDefault(0)?.Points?.ElementAtOrDefault(8);


		public Guid? PencilAttachedToId { get; set; }

		/// <summary>
		/// Seeded from the first point appended to an empty annotation; nothing else in this class
		/// updates them.
		/// </summary>
		public int PreviousX { get; set; }
		public int PreviousY { get; set; }

		public bool IsSelected => State != AnnotationState.Unselected;

		/// <summary>
		/// Emits once per `IsSelected` change notification, such as those raised by
		/// `RaiseIsSelectedPropertyChanged`; subscribing attaches a `PropertyChanged` handler and
		/// disposing the subscription detaches it.
		/// </summary>
		public IObservable<Unit> IsSelectedChanged() => Observable
			.FromEventPattern<System.ComponentModel.PropertyChangedEventHandler, System.ComponentModel.PropertyChangedEventArgs>(
				h => PropertyChanged += h,
				h => PropertyChanged -= h)
			.Where(arg => arg.EventArgs.PropertyName == nameof(IsSelected))
			.SelectUnit();

		/// <summary>
		/// The behaviour flags below group types for drawing, hit-testing and editing; a type can
		/// be in several groups, such as Rectangle, which is a shape, fillable, resizable and
		/// rotatable.
		/// </summary>
		public bool IsFilledWithStrokeColor => AnnotationType is AnnotationType.Highlighter || AnnotationType == AnnotationType.Arc || IsAreaMeasure || IsFilled;
		public bool HasShapeBehavior => AnnotationType is AnnotationType.Rectangle or AnnotationType.Round or AnnotationType.Ellipse or AnnotationType.Triangle or AnnotationType.Cloud or AnnotationType.Text or AnnotationType.Hyperlink or AnnotationType.Stamp || AnnotationType == AnnotationType.Arc;

		/// <summary>
		/// Text has shape behaviour but is excluded here; its size follows the font instead.
		/// </summary>
		public bool CanResize => AnnotationType is not AnnotationType.Text && (HasShapeBehavior || AnnotationType == AnnotationType.Count);
		public bool HasStraightLineSnappingBehavior => AnnotationType is AnnotationType.Line or AnnotationType.Arrow;
		public bool HasPencilBehavior => AnnotationType is AnnotationType.MultiSelect or AnnotationType.Line or AnnotationType.Arrow or AnnotationType.MeasureFreeLine or AnnotationType.MeasureDepth || AnnotationType is AnnotationType.FreeLightArea;
		public bool HasLineBehavior => AnnotationType is AnnotationType.ArrowText or AnnotationType.Highlighter;

		public virtual bool HasPolylineBehavior => AnnotationType is AnnotationType.MeasureLine or AnnotationType.MeasureArea or AnnotationType.MeasureText or AnnotationType.SmartPath || AnnotationType == AnnotationType.FreeLine;
		public bool HasAccessoryBehavior => AnnotationType is AnnotationType.ArrowText or AnnotationType.Text;
		public bool HasResourceBehavior => AnnotationType is AnnotationType.Photo or AnnotationType.Issue || AnnotationType == AnnotationType.WorkflowPin;

		/// <summary>
		/// Only hyperlink icon mode uses unscaled handles.
		/// </summary>
		public bool HasUnscaledHandles => AnnotationType == AnnotationType.Hyperlink && (HyperlinkInfo?.IconMode ?? false);
		public bool HasFillBehavior => AnnotationType is AnnotationType.Ellipse or AnnotationType.Rectangle or AnnotationType.Round or AnnotationType.SmartPath || AnnotationType is AnnotationType.FreeLightArea;
		public bool AlwaysRedraw => AnnotationType == AnnotationType.Photo || AnnotationType == AnnotationType.Issue;
		public bool IsCount => AnnotationType == AnnotationType.Count;
		public bool IsIssue => AnnotationType == AnnotationType.Issue;
		public bool IsWorkflowPin => AnnotationType == AnnotationType.WorkflowPin;
		public bool IsMeasure => AnnotationType is AnnotationType.MeasureText or AnnotationType.MeasureLine or AnnotationType.MeasureFreeLine or AnnotationType.MeasureArea or AnnotationType.MeasureDepth;
		/// <summary>
		/// Measures show values only with a positive calibration and a known unit type in the
		/// service.
		/// </summary>
		public bool DisplayMeasure => IsMeasure && Measure != null && Measure.CalibrationRatio > 0 && AnnotationService.CurrentCalibrationUnitType is not UnitType.Unknown;
		public bool HasMeasureBadges => IsMeasure && Measure != null && Measure.CalibrationRatio > 0 && AnnotationService.CurrentDisplayUnitType is not DisplayUnitType.MeasurementUnits;

		public bool IsAreaMeasure => AnnotationType is AnnotationType.MeasureArea or AnnotationType.MeasureDepth;
		public bool IsFreeLineMeasure => AnnotationType is AnnotationType.MeasureFreeLine;
		public bool IsFreeMeasure => IsFreeLineMeasure || AnnotationType is AnnotationType.MeasureDepth;
		public virtual bool IsArea => AnnotationType is AnnotationType.MeasureArea or AnnotationType.MeasureDepth or AnnotationType.SmartPath;
		public bool IsMultiSelectTool => AnnotationType == AnnotationType.MultiSelect;

		public bool HasOpenCloseBehavior => AnnotationType is not (AnnotationType.MeasureText or AnnotationType.Issue or AnnotationType.WorkflowPin);
		public bool IsFlagVisible => IsIssue && Issue?.IsFlagVisible == true;
		public bool HasWPFAntiJitteringBehavior => (HasPencilBehavior || HasPolylineBehavior);

		public bool IsTemporary { get; set; }
		public bool IsNewHyperlink => AnnotationType == AnnotationType.Hyperlink && IsTemporary && HyperlinkInfo?.TargetDocumentId == null;

		public bool SkipSaveOnTouchEnd { get; set; }

		public bool IsResizable => AnnotationType is AnnotationType.Rectangle or AnnotationType.Round or AnnotationType.Ellipse or AnnotationType.Triangle
				or AnnotationType.Cloud or AnnotationType.Hyperlink or AnnotationType.Stamp or AnnotationType.FreeLine
				or AnnotationType.SmartPath or AnnotationType.FreeLightArea or AnnotationType.Highlighter || AnnotationType == AnnotationType.Arc;
		public bool IsFontResizable => AnnotationType is AnnotationType.Text or AnnotationType.ArrowText;

		/// <summary>
		/// Rotation needs edit rights and a rotatable type; links rotate only outside icon mode,
		/// and a link without `HyperlinkInfo` is treated as icon mode.
		/// </summary>
		public bool CanRotate => (IsOwner || AnnotationService.CanEditOtherAnnotations) && (AnnotationType is AnnotationType.Rectangle or AnnotationType.FreeLightArea
				or AnnotationType.Round or AnnotationType.Ellipse or AnnotationType.Triangle or AnnotationType.Cloud
				 or AnnotationType.SmartPath or AnnotationType.FreeLine or AnnotationType.Stamp ||
			 (AnnotationType is AnnotationType.Hyperlink && !(HyperlinkInfo?.IconMode ?? true)) ||
			 AnnotationType is AnnotationType.Text);

		/// <summary>
		/// Asks the user first; declining deselects this annotation and leaves the group unchanged.
		/// Accepting stores the current bounding box size as the group's default count size and
		/// passes it to the service along with this annotation's id.
		/// </summary>
		public async Task UpdateCountGroupWithNewSize()
		{
			var localize = Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
			var alertService = Mvx.IoCProvider.Resolve<IAsyncAlert>();

			var result = await alertService.ShowSystem(localize.GetText(nameof(Strings.count_resize_title)), localize.GetText(nameof(Strings.count_resize_message)), localize.GetText(nameof(Strings.yes)), localize.GetText(nameof(Strings.no)));

			if (!result)
			{
				AnnotationService.UnselectAnnotations(new[] { this });
				return;
			}

			var updatedSize = BoundingBox.Size;

			CountInfo.DefaultSize = updatedSize;

			await AnnotationService.UpdateCountGroupWithNewSize(Group, CountInfo, Id);
		}

		/// <summary>
		/// Temporary annotations and those flagged to skip the touch-end save are not saved when a
		/// touch ends.
		/// </summary>
		public bool BypassSave => SkipSaveOnTouchEnd || IsTemporary;

		/// <summary>
		/// Looked up in the service's layer list on every read; an empty id gives null without
		/// searching.
		/// </summary>
		public LayerViewModel Layer => LayerId == Guid.Empty ? null : AnnotationService.AllLayers.FirstOrDefault(x => x.Id == LayerId);

		private bool _modified;
		public bool Modified
		{
			get => _modified;
			// Every assignment, including setting false, stamps `ModifiedOn` with the current
			// time.
			set
			{
				_modified = value;
				ModifiedOn = DateTimeOffset.Now;
			}
		}

		public void SetModified(bool modified) => Modified = modified;

		public override string ToString()
		{
			// Debug label with type, colour, box and the first five characters of the id.
			return $"{AnnotationType} {Color} {BoundingBox} {Id.ToString().Substring(0, 5)}";
		}

		public MeasureGroupViewModel? MeasureGroup => AnnotationService.FindMeasureGroup(Group?.Id);
		public MeasureViewModel? Measure { get; private set; }

		/// <summary>
		/// Flattens all strokes into one point list. Areas and free light areas repeat their first
		/// point, so a three-point area gives three lines and a three-point line gives two. The
		/// lines are built lazily, looking up the measure group on each enumeration.
		/// </summary>
		public IEnumerable<Line> GetLines()
		{
			var sourcePoints = Strokes.SelectMany(s => s.Points).ToArray().ToList();
			if (sourcePoints.None())
			{
				return new List<Line>();
			}

			if (IsAreaMeasure || AnnotationType == AnnotationType.FreeLightArea)
			{
				// Areas are closed by repeating the first point, so the last line returns to the
				// start.
				sourcePoints.Add(new Point(sourcePoints[0]));
			}

			if (sourcePoints.Count() < 2)
				return new List<Line>();

			return sourcePoints
				.Skip(1)
				.Select((p, index) =>
				{
					// Line i joins points i and i+1, and the letter comes from the measure group
					// for that segment index.
					return new Line(sourcePoints.ElementAt(index), sourcePoints.ElementAt(index + 1), MeasureGroup?.GetLetterIndexAsString(index) ?? "");
				});
		}

		/// <summary>
		/// Uses the same segment length as `SetState`, 150 view units at the initial scale, and
		/// passes the drawing's turn direction to the curve builder.
		/// </summary>
		public Curve[] GetEqualArcs()
		{
			var drawingResolution = 150f / InitialScale;

			// Resample the lines into segments of equal length
			var prunedPoints = Line.AllEqual(GetLines().ToArray(), (int)drawingResolution + 1);

			var isClockwise = IsDrawingClockWise(prunedPoints);

			return Line.GetArcs(prunedPoints, isClockwise);
		}

		/// <summary>
		/// Example: line angles 0, 10 and 5 give turns of +10 and -5, counted as +1 and -1; the sum
		/// 0 counts as clockwise.
		/// </summary>
		public bool IsDrawingClockWise(Line[] lines)
		{
			// Counts turns rather than summing angles; a tie counts as clockwise.
			var isClockwise = lines.Skip(1).Select((l, index) => l.Angle - lines.ElementAt(index).Angle).Sum(diff => diff > 0 ? 1 : -1);
			return isClockwise >= 0;
		}

		private bool _isClosed;
		public bool IsClosed
		{
			get => _isClosed;
			set => SetProperty(ref _isClosed, value);
		}

		public object PhysicalAnnotation => AnnotationManager.GetPhysicalAnnotation(Id, AnnotationManagerContextId);

		public Photo GetPhoto(Guid photoId)
		{
			return Photos?.FirstOrDefault(p => p.Id == photoId);
		}

		private bool _isPopupShown;
		public bool IsPopupShown
		{
			get => _isPopupShown;
			set => SetProperty(ref _isPopupShown, value);
		}

		/// <summary>
		/// Rotates about the box centre expressed relative to the top-left, so it applies to
		/// coordinates from `ToLocalPosition`.
		/// </summary>
		public Matrix<double> LocalRenderMatrix
		{
			get
			{
				var matrix = Matrix<double>.Build.DenseIdentity(3);
				matrix.RotateAround(Rotation.DegreesToRadians(), BoundingBox.Center() - BoundingBox.TopLeft());
				return matrix;
			}
		}

		/// <summary>
		/// Joins the body with any rotation and move boxes, then maps the corners to world rotation
		/// and returns the axis-aligned box around them.
		/// </summary>
		public Rectangle ExpandedTouchBoundingBox
		{
			get
			{
				var localExpandedBB = BoundingBox;
				if (RotationBoundingBox != null)
				{
					localExpandedBB = Rectangle.FromRectangles(new[] { localExpandedBB, RotationBoundingBox });
				}
				if (MoveBoundingBox != null)
				{
					localExpandedBB = Rectangle.FromRectangles(new[] { localExpandedBB, MoveBoundingBox });
				}
				return ToWorldRotation(localExpandedBB);
			}
		}

		public bool IsMainEditor => AnnotationManagerContextId == "Main";
		public bool ShouldDrawMeasureBadges => DeviceInfo.FormFactor is not FormFactor.Phone || IsSelected;

		public bool IsTextWithNote => AnnotationType is AnnotationType.Text or AnnotationType.ArrowText && !string.IsNullOrEmpty(TextInfo?.Description);

		public Point ToLocalPosition(Point point) => point - TopLeftPoint;
		public Point ToWorldPosition(Point point) => point + TopLeftPoint;

		/// <summary>
		/// Only rotatable types with a non-zero rotation are transformed, about the render box;
		/// everything else is returned unchanged.
		/// </summary>
		public Point ToLocalRotation(Point point)
		{
			if (CanRotate && Rotation != 0)
			{
				return point.RotateInRectangle(-Rotation, RenderBoundingBox);
			}
			return point;
		}

		/// <summary>
		/// Rotates all four corners and returns the axis-aligned box around them, so a rotated
		/// rectangle comes back larger than the one passed in.
		/// </summary>
		public Rectangle ToLocalRotation(Rectangle rect)
		{
			var p0 = ToLocalRotation(rect.TopLeft());
			var p1 = ToLocalRotation(rect.BottomRight());
			var p2 = ToLocalRotation(new Point(rect.BottomRight().X, rect.TopLeft().Y));
			var p3 = ToLocalRotation(new Point(rect.TopLeft().X, rect.BottomRight().Y));
			var points = new[] { p0, p1, p2, p3 };
			return new Rectangle(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
		}

		public Rectangle ToWorldRotation(Rectangle rect)
		{
			var p0 = ToWorldRotation(rect.TopLeft());
			var p1 = ToWorldRotation(rect.BottomRight());
			var p2 = ToWorldRotation(new Point(rect.BottomRight().X, rect.TopLeft().Y));
			var p3 = ToWorldRotation(new Point(rect.TopLeft().X, rect.BottomRight().Y));
			var points = new[] { p0, p1, p2, p3 };
			return new Rectangle(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
		}

		public Point ToWorldRotation(Point point)
		{
			if (CanRotate && Rotation != 0)
			{
				return point.RotateInRectangle(Rotation, RenderBoundingBox);
			}
			return point;
		}

		public Rectangle ToLocalPosition(Rectangle rect) => rect.Translate(-TopLeftPoint);
		public Rectangle ToWorldPosition(Rectangle rect) => rect.Translate(TopLeftPoint);
		public IEnumerable<Point> ToLocalPosition(IEnumerable<Point> points) => points.Select(ToLocalPosition);
		public IEnumerable<Stroke> ToLocalPosition(IEnumerable<Stroke> strokes)
		{
			return strokes.Select(s => new Stroke(s.Points.Select(ToLocalPosition).ToArray()));
		}

		public IEnumerable<Curve> ToLocalPosition(IEnumerable<Curve> arcs)
		{
			return arcs.Select(a => new Curve
			{
				CP = ToLocalPosition(a.CP),
				P1 = ToLocalPosition(a.P1),
				P2 = ToLocalPosition(a.P2)
			});
		}

		public Line ToLocalPosition(Line line)
		{
			return new Line(ToLocalPosition(line.Start), ToLocalPosition(line.End), line.Letter);
		}

		public IEnumerable<Line> ToLocalPosition(IEnumerable<Line> lines) => lines.Select(ToLocalPosition);

		/// <summary>
		/// Requires `TextInfo`; `IsPopupShown` stays true until the alert's close callback clears
		/// it and drops the focused annotation.
		/// </summary>
		public void ShowTextNotes()
		{
			IsPopupShown = true;
			Mvx.IoCProvider.Resolve<IAsyncAlert>().ShowText(TextInfo.Description, () =>
			{
				IsPopupShown = false;
				AnnotationService.UnselectFocusedAnnotation();
			});
		}

		/// <summary>
		/// Handle rows and columns come from the 3x3 grid: index 0 is top-left, 2 top-right, 6
		/// bottom-left, 8 bottom-right.
		/// </summary>
		internal static bool IsUpperHandle(int handleIndex) => handleIndex / 3 % 3 == 0;
		internal static bool IsLowerHandle(int handleIndex) => handleIndex / 3 % 3 == 2;
		/// <summary>
		/// Example: index 5 gives column 5 % 3 = 2, a right handle, and row 5 / 3 = 1, so it is
		/// neither upper nor lower.
		/// </summary>
		internal static bool IsLeftHandle(int handleIndex) => handleIndex % 3 == 0;
		internal static bool IsRightHandle(int handleIndex) => handleIndex % 3 == 2;
	}
}
