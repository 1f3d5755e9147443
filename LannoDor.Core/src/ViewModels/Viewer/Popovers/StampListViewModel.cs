/*
 * The view model behind a stamp picker popover. It loads the shared default stamps and the user's
 * own stamps concurrently, and lets the user import images as new custom stamps or delete the ones
 * picked in a select mode. Choosing a stamp places it on the plan as an annotation. Start
 * subscribes to the close-all-popups message and to changes of Stamps; that handler keeps the
 * count properties current and watches each added stamp's selection. ActiveView and IsSelectMode
 * drive visibility properties and command availability, so their setters raise those
 * notifications. Choosing a stamp closes the popover first, then creates annotations through the
 * annotation service and saves them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using Point = LannoDor.Client.Entities.Annotations.Point;
using Size = LannoDor.Client.Entities.Annotations.Size;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class StampListViewModel : BaseViewModel
{
	/// <summary>
	/// DefaultStamps is filled once from the shared list. Stamps holds the user's stamps and
	/// changes on add and delete, which feeds the counts through Stamps_CollectionChanged.
	/// </summary>
	private readonly ObservableList<SelectableStampViewModel> _defaultStamps = new();
	private readonly ObservableList<SelectableStampViewModel> _stamps = new();
	private readonly StampService _stampService;
	private readonly IResourceService _resourceService;
	private readonly UserResourceService _userResourceService;
	private readonly IAnnotationService _annotationService;
	private readonly IAsyncAlert _asyncAlert;
	/// <summary>
	/// Token of the CloseAllPopups subscription made in Start; ClosePopupAndUnsubscribe releases
	/// it.
	/// </summary>
	private MvxSubscriptionToken? _token;

	public StampListViewModel(
		StampService stampService,
		IResourceService resourceService,
		UserResourceService userResourceService,
		IAnnotationService annotationService,
		IAsyncAlert asyncAlert)
	{
		_stampService = stampService;
		_resourceService = resourceService;
		_userResourceService = userResourceService;
		_annotationService = annotationService;
		_asyncAlert = asyncAlert;
	}

	public ObservableList<SelectableStampViewModel> DefaultStamps => _defaultStamps;

	public ObservableList<SelectableStampViewModel> Stamps => _stamps;

	public int StampCount => Stamps.Count;

	public int SelectedStampCount => Stamps.Where(s => s.Selected).Count();

	/// <summary>
	/// Starts on Custom; LoadStamps switches to Default when the user has no stamps.
	/// </summary>
	private StampView _activeView = StampView.Custom;
	public StampView ActiveView
	{
		get => _activeView;
		set
		{
			// SetProperty returns false for an unchanged value, so these notifications and
			// CanExecute refreshes run only on a real switch. The visibility properties and the
			// add, delete and toggle commands all depend on ActiveView.
			if (SetProperty(ref _activeView, value))
			{
				RaisePropertyChanged(nameof(IsDefaultStampVisible));
				RaisePropertyChanged(nameof(IsCustomStampVisible));
				RaisePropertyChanged(nameof(IsSelectVisible));
				ToggleDefaultStampCommand.RaiseCanExecuteChanged();
				ToggleCustomStampCommand.RaiseCanExecuteChanged();
				AddStampCommand.RaiseCanExecuteChanged();
				DeleteStampCommand.RaiseCanExecuteChanged();
			}
		}
	}

	/// <summary>
	/// Both are false while disconnected, so neither list shows.
	/// </summary>
	public bool IsDefaultStampVisible => IsConnected && ActiveView == StampView.Default;

	public bool IsCustomStampVisible => IsConnected && ActiveView == StampView.Custom;

	private bool _isSelectMode;
	public bool IsSelectMode
	{
		get => _isSelectMode;
		set
		{
			if (SetProperty(ref _isSelectMode, value))
			{
				RaisePropertyChanged(nameof(IsSelectVisible));
				RaisePropertyChanged(nameof(Title));
				RaisePropertyChanged(nameof(Subtitle));
			}
		}
	}

	/// <summary>
	/// The select button shows only in the custom list, and not while already selecting.
	/// </summary>
	public bool IsSelectVisible => !IsSelectMode && ActiveView == StampView.Custom;

	private bool _includeDate;
	public bool IncludeDate
	{
		get => _includeDate;
		set { SetProperty(ref _includeDate, value); }
	}

	private bool _includeName;
	public bool IncludeName
	{
		get => _includeName;
		set { SetProperty(ref _includeName, value); }
	}

	private bool _makeTransparent;
	public bool MakeTransparent
	{
		get => _makeTransparent;
		set { SetProperty(ref _makeTransparent, value); }
	}

	/// <summary>
	/// In select mode, with 3 of 7 stamps selected, the title formats "stamp_selected_count" with 3
	/// and the subtitle formats "stamp_count" with 7.
	/// </summary>
	public string Title => IsSelectMode
		? string.Format(Localize("stamp_selected_count"), SelectedStampCount)
		: Localize("stamp_title");

	public string Subtitle => IsSelectMode
		? string.Format(Localize("stamp_count"), StampCount)
		: Localize("stamp_subtitle");

	public ICommand ActivateSelectModeCommand { get; private set; } = null!;

	public ICommand CancelCommand { get; private set; } = null!;

	public ICommand AddStampCommand { get; private set; } = null!;

	public ICommand DeleteStampCommand { get; private set; } = null!;

	public ICommand SelectStampCommand { get; private set; } = null!;

	public ICommand SelectDefaultStampCommand { get; private set; } = null!;

	public ICommand ToggleDefaultStampCommand { get; private set; } = null!;

	public ICommand ToggleCustomStampCommand { get; private set; } = null!;

	public ICommand ToggleIncludeDateCommand { get; private set; } = null!;

	public ICommand ToggleIncludeNameCommand { get; private set; } = null!;

	public ICommand ToggleTransparentCommand { get; private set; } = null!;

	private ICommand? _closeCommand;

	/// <summary>
	/// Created on first access and reused afterwards.
	/// </summary>
	public override ICommand CloseCommand => _closeCommand ??= new MvxCommand(() =>
	{
		ClosePopupAndUnsubscribe();
	});

	public override void Start()
	{
		base.Start();

		// A CloseAllPopups message closes this popover the same way CloseCommand does.
		_token = _messenger.Subscribe<CloseAllPopups>(m => ClosePopupAndUnsubscribe());

		Stamps.CollectionChanged += Stamps_CollectionChanged;
		// The handler is detached when Subscriptions is disposed.
		Subscriptions.Add(Actions.ToDisposable(() => Stamps.CollectionChanged -= Stamps_CollectionChanged));
	}

	public override async Task Initialize()
	{
		await base.Initialize();

		// Both loads start before either is awaited, so they run concurrently. Each catches its
		// own errors, so one failing does not stop the other.
		Task[] loadTasks = [LoadDefaultStamps(), LoadStamps()];
		await Task.WhenAll(loadTasks);
	}

	protected override void InitCommands()
	{
		base.InitCommands();

		ActivateSelectModeCommand = CommandFactory.CreateCommand(() =>
		{
			SetSelectMode(true);
		});

		CancelCommand = CommandFactory.CreateCommand(() =>
		{
			SetSelectMode(false);
		});

		AddStampCommand = CommandFactory.CreateAsyncCommand<object>(
			originatingView => AddStamps(originatingView),
			_ => IsConnected && ActiveView == StampView.Custom);

		DeleteStampCommand = CommandFactory.CreateAsyncCommand(DeleteStamp,
			() => IsConnected && ActiveView == StampView.Custom);

		SelectStampCommand = CommandFactory.CreateAsyncCommand<SelectableStampViewModel>(SelectStamp);

		SelectDefaultStampCommand = CommandFactory.CreateAsyncCommand<SelectableStampViewModel>(SelectDefaultStamp);

		ToggleDefaultStampCommand = CommandFactory.CreateCommand(() => ChangeView(StampView.Default),
			() => ActiveView != StampView.Default);

		ToggleCustomStampCommand = CommandFactory.CreateCommand(() => ChangeView(StampView.Custom),
			() => ActiveView != StampView.Custom);

		ToggleIncludeDateCommand = CommandFactory.CreateCommand(() => IncludeDate = !IncludeDate);
		ToggleIncludeNameCommand = CommandFactory.CreateCommand(() => IncludeName = !IncludeName);
		ToggleTransparentCommand = CommandFactory.CreateCommand(() => MakeTransparent = !MakeTransparent);

		// Connection changes re-evaluate the add and delete commands and the visibility of both
		// lists.
		this.Observe(this.ObservePropertyChanged(() => IsConnected), _ =>
		{
			AddStampCommand.RaiseCanExecuteChanged();
			DeleteStampCommand.RaiseCanExecuteChanged();
			RaisePropertyChanged(nameof(IsDefaultStampVisible));
			RaisePropertyChanged(nameof(IsCustomStampVisible));
		});
	}

	private async Task LoadDefaultStamps()
	{
		await LoadStampsInternal(async () =>
		{
			var stamps = await _stampService.GetDefaultStamps();
			// Default stamp URLs use the read signature from the resource service; user stamps use
			// the one from the user resource service.
			var sas = await _resourceService.GetSharedAccessSignatureForRead();
			DefaultStamps.AddRange(stamps.Select(stamp =>
				new SelectableStampViewModel(stamp, _stampService.GetDefaultStampUrl(stamp.Id, sas))));
		});
	}

	private async Task LoadStamps()
	{
		await LoadStampsInternal(async () =>
		{
			var stamps = await _stampService.GetUserStamps();
			if (stamps.Length == 0)
			{
				// With no custom stamps the popover opens on the default list rather than an empty
				// one.
				ActiveView = StampView.Default;
			}

			var sas = await _userResourceService.GetSharedAccessSignatureForRead();
			Stamps.AddRange(stamps.Select(stamp =>
				new SelectableStampViewModel(stamp, _stampService.GetUserStampUrl(stamp.Id, sas))));
		});
	}

	private async Task LoadStampsInternal(Func<Task> loadStamp)
	{
		// While offline, loading is skipped without an alert and the list stays empty.
		if (!IsConnected)
			return;

		try
		{
			await loadStamp();
		}
		catch (Exception ex)
		{
			ex.LogException();
			// Failures are logged and reported with a generic alert instead of being rethrown.
			await _asyncAlert.ShowSystem(string.Empty, Localize("generic_error_message"), Localize("ok"));
		}
	}

	private void SetSelectMode(bool isSelectMode)
	{
		IsSelectMode = isSelectMode;
		// Entering or leaving select mode clears every selection, so no stale choice carries over.
		foreach (var stamp in Stamps)
		{
			stamp.IsSelectMode = isSelectMode;
			stamp.Selected = false;
		}
	}

	private async Task AddStamps(object originatingView)
	{
		var selectedStamps = await SelectStamps(originatingView);

		// Nothing happens when the import picker returns no files.
		if (selectedStamps.None())
		{
			return;
		}

		var hasException = false;
		using (Progress(true, true, "progress_loading"))
		{
			// Each file is added on its own, so a failure is logged and the rest still run. A
			// single alert follows once the progress indicator has closed.
			foreach (var stamp in selectedStamps)
			{
				try
				{
					await AddStamp(stamp);
				}
				catch (Exception ex)
				{
					ex.LogException();
					hasException = true;
				}
			}
		}

		if (hasException)
		{
			await _asyncAlert.ShowSystem(string.Empty, Localize("generic_error_message"), Localize(Strings.ok));
		}
	}

	private Task<OpenFileResult[]> SelectStamps(object originatingView) => _stampService.SelectStampImport(originatingView);

	private async Task AddStamp(OpenFileResult openFile)
	{
		// The stamp enters the list only after both creation and the URL lookup succeed.
		var stamp = await _stampService.CreateUserStamp(Path.GetExtension(openFile.FileName), openFile.Data);
		var url = await _stampService.GetUserStampUrl(stamp.Id);

		Stamps.Add(new SelectableStampViewModel(stamp, url));
	}

	private async Task DeleteStamp()
	{
		// Snapshot with ToArray, because DeleteStamp removes items from Stamps during the loop.
		var stampsToDelete = Stamps.Where(s => s.Selected).ToArray();

		var hasException = false;
		using (Progress(true, true, "progress_loading"))
		{
			foreach (var stamp in stampsToDelete)
			{
				try
				{
					await DeleteStamp(stamp);
				}
				catch (Exception ex)
				{
					ex.LogException();
					hasException = true;
				}
			}
		}

		if (hasException)
		{
			await _asyncAlert.ShowSystem(string.Empty, Localize("generic_error_message"), Localize("ok"));
		}
		else
		{
			// Select mode is left only when every deletion succeeded. After a failure, the stamps
			// that remain stay selected.
			SetSelectMode(false);
		}
	}

	private async Task DeleteStamp(SelectableStampViewModel stamp)
	{
		await _stampService.DeleteUserStamp(stamp.Id);
		// Removed from the list only after the service delete returns.
		Stamps.Remove(stamp);
	}

	private void Stamps_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		RaisePropertyChanged(nameof(StampCount));
		RaisePropertyChanged(nameof(SelectedStampCount));

		if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
		{
			// Selection changes of each new stamp refresh SelectedStampCount; the subscription is
			// disposed with Subscriptions.
			foreach (SelectableStampViewModel newStamp in e.NewItems.OfType<SelectableStampViewModel>())
			{
				newStamp.SelectedChanged().Subscribe(_ => RaisePropertyChanged(nameof(SelectedStampCount))).DisposeWith(Subscriptions);
			}
		}
	}

	private async Task SelectStamp(SelectableStampViewModel stamp)
	{
		if (IsSelectMode)
		{
			// In select mode a tap toggles the stamp's selection; otherwise the stamp is placed on
			// the plan.
			stamp.Selected = !stamp.Selected;
			await RaisePropertyChanged(nameof(Title));
		}
		else
		{
			await AddStampToPlan(stamp);
		}
	}

	private async Task AddStampToPlan(SelectableStampViewModel stamp)
	{
		// The popover closes before any annotation is created.
		await NavigationService.Close(this);

		var annotations = new List<Annotation>();
		var userId = AccountService.Account.Id;
		var stampAnnotation = _annotationService.AddAnnotation(AnnotationType.Stamp, AnnotationToolState.Selected, true, ann => ann.Stamp = new StampInfo { UserId = userId, StampId = stamp.Id, TransparentBackground = MakeTransparent });
		annotations.Add(stampAnnotation.ToAnnotation());

		// Date and name text are laid out inside the bounding box of the stamp's first stroke.
		var stampRect = stampAnnotation.Strokes.First().BoundingBox;

		if (IncludeDate)
		{
			// With both date and name, the box is split into halves. A box with top 100 and height
			// 40 puts the date at 100 to 120 and the name at 120 to 140. With only one of them, it
			// gets the whole box.
			var dateRect = IncludeName
				? new Rectangle(stampRect.TopLeft(), new Size(stampRect.Width, stampRect.Height / 2))
				: stampRect;
			// "d" is the short date pattern of the current culture.
			annotations.Add(AddTextAnnotation(DateTime.Now.ToString("d"), dateRect));
		}

		if (IncludeName)
		{
			var nameRect = IncludeDate
				? new Rectangle(new Point(stampRect.Left, stampRect.Top + stampRect.Height / 2),
					new Size(stampRect.Width, stampRect.Height / 2))
				: stampRect;
			annotations.Add(AddTextAnnotation(AccountService.Account.FullName, nameRect));
		}

		// The stamp, not the text, ends up selected, and all annotations are saved in one
		// AddOrUpdate call.
		_annotationService.SelectAnnotation(stampAnnotation);
		await _annotationService.AddOrUpdate(annotations.ToArray(), false, false);
	}

	private Annotation AddTextAnnotation(string text, Rectangle rect)
	{
		var ann = _annotationService.AddAnnotation(AnnotationType.Text, AnnotationToolState.Selected, true, ann =>
		{
			_annotationService.PlaceAnnotation(ann, rect);
			ann.Text = text;
		});

		// After placement the text is shifted by half the size difference to centre it. For a rect
		// width of 100 and text width of 60, it moves 20 to the right.
		var textRect = ann.Strokes.First().BoundingBox;
		var centerDelta = new Point(
			(rect.Width - textRect.Width) / 2,
			(rect.Height - textRect.Height) / 2
		);
		ann.MoveAnnotationStrokeByDelta(centerDelta);

		return ann.ToAnnotation();
	}

	private async Task SelectDefaultStamp(SelectableStampViewModel stamp)
	{
		await NavigationService.Close(this);

		// Default stamps carry only the stamp id, with no user, transparency, date or name.
		var stampAnnotation = _annotationService.AddAnnotation(AnnotationType.Stamp, AnnotationToolState.Selected, true,
			ann => ann.Stamp = new StampInfo { StampId = stamp.Id });

		// The save starts before the annotation is selected and is awaited afterwards.
		var saveTask = _annotationService.AddOrUpdate(stampAnnotation.ToAnnotation(), false);
		_annotationService.SelectAnnotation(stampAnnotation);
		await saveTask;
	}

	private void ClosePopupAndUnsubscribe()
	{
		// Unsubscribes first, so the message cannot trigger a second close.
		_messenger.Unsubscribe<CloseAllPopups>(_token);
		NavigationService.Close(this);
	}

	private void ChangeView(StampView view)
	{
		// Leaving select mode before the switch clears selections made in the other list.
		SetSelectMode(false);
		ActiveView = view;
	}

	public enum StampView
	{
		Default,
		Custom,
	}
}
