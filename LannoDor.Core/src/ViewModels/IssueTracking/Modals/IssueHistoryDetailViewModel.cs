/*
 * Shows the details of one issue history entry in a modal. Prepare rebuilds the entry from the
 * serialized "history" navigation value. Initialize then runs exactly one branch, chosen by
 * resource type and event, which fills DescriptionToDisplay and may hand photos to PhotoService
 * and switch on photo mode. IsDescriptionVisible is set last because it depends on what that
 * branch did to IsPhotoMode.
 */
using MvvmCross;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System.Text;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueHistoryDetailViewModel : BaseViewModel
{
	public PhotoService PhotoService { get; set; }

	public IssueHistoryDetailViewModel()
	{
		PhotoService = Mvx.IoCProvider.Resolve<PhotoService>();
	}

	public override void Prepare(LegacyNavigationModel parameter)
	{
		// Initialize reads History without checking it, so it depends on the "history" entry being
		// present here.
		if (parameter.Data.Any())
		{
			History = parameter.Get("history", s => s).Deserialize<IssueHistoryModel>();
		}
	}

	public override async Task Initialize()
	{
		await base.Initialize();

		// The photo-resource test comes first, so a solved event whose resource is a photo takes
		// the photo path, not the solution path.
		if (History.ResourceType == IssueHistoryResourceType.Photo)
		{
			await InitPhoto();
		}
		else if (History.Event == IssueHistoryEvent.IssueSolved)
		{
			await InitSolutionDetails();
		}
		else if (History.ResourceType == IssueHistoryResourceType.Comment)
		{
			InitComment();
		}
		else if (History.Event == IssueHistoryEvent.IssueAssigneeModified)
		{
			InitAssignees();
		}

		// Solved entries always show their description, even when solution photos turned on photo
		// mode. Other photo entries hide it: a photo title change sets IsPhotoMode true, so the
		// result is false.
		IsDescriptionVisible = History.Event == IssueHistoryEvent.IssueSolved || !IsPhotoMode;
	}

	private async Task InitPhoto()
	{
		IsPhotoMode = true;
		DescriptionToDisplay = History.NewValue?.ToString();

		if (History.Event == IssueHistoryEvent.PhotoTitleModified)
		{
			DisplayPhotoTitle = true;
		}
		else
		{
			DisplayPhotoTitle = false;
		}

		// When the entry's photo list lacks the resource, a minimal Photo is built from the
		// resource id, author and date, so ResourceId must be non-null for photo entries.
		Photo photo = History.Photos.FirstOrDefault(i => i.Id == History.ResourceId)
			?? new Photo(History.ResourceId!.Value, History.ByUser.UserId, string.Empty, History.Date, "");


		await PhotoService.InitPhotosAndTitleAndReadOnly(new[] { photo }, History.Project.Id);
	}

	private async Task InitSolutionDetails()
	{
		IssueSolutionInfo? solutionDetails = History.SolutionInfo;

		if (solutionDetails is null)
		{
			// Without solution info, the description stays unset and photo mode stays off.
			return;
		}

		DescriptionToDisplay = solutionDetails.Comment?.Comment;
		// Each solution photo is mapped to a client Photo; a null Timestamp becomes the default
		// DateTime.
		Client.Entities.Photo[] photos = solutionDetails.Photos.Safe()
			.Select(x => new Client.Entities.Photo
			{
				Id = x.Id,
				Description = x.Description,
				TakenOn = x.Timestamp.GetValueOrDefault()
			})
			.ToArray();

		// Photo mode turns on only if there is at least one photo, so a text-only solution keeps
		// the plain description view.
		if (photos.Any())
		{
			IsPhotoMode = true;

			await PhotoService.InitPhotosAndTitleAndReadOnly(photos, History.Project.Id);
		}
	}

	private void InitComment()
	{
		DescriptionToDisplay = History.Comment;
	}

	private void InitAssignees()
	{
		// Old and new values hold serialized string arrays; a missing value becomes an empty
		// array.
		string[] oldAssignees = History.OldValue?.ToString()?.Deserialize<string[]>() ?? [];
		string[] newAssignees = History.NewValue?.ToString()?.Deserialize<string[]>() ?? [];

		string[] removedAssignees = oldAssignees.Except(newAssignees).ToArray();
		string[] addedAssignees = newAssignees.Except(oldAssignees).ToArray();
		// The current list puts kept assignees first, then added ones. For example, old [A,B] and
		// new [B,C] give removed [A], added [C] and current [B,C].
		string[] previousAssignees = oldAssignees.Intersect(newAssignees).Concat(addedAssignees).ToArray();

		StringBuilder description = new();

		if (previousAssignees.Any())
		{
			description.AppendLine(Localize("history_detail_AssigneesChanged"));
			description.AppendLine(string.Join(Environment.NewLine, previousAssignees));
		}

		if (removedAssignees.Any())
		{
			// A blank line goes before this section only when earlier text exists, so sections are
			// separated without a leading gap.
			description.AppendLine($"{(description.Length > 0 ? Environment.NewLine : string.Empty)}{LocalizePlural("history_detail_AssigneesRemoved", removedAssignees.Length)}");
			description.AppendLine(string.Join(Environment.NewLine, removedAssignees));
		}

		if (addedAssignees.Any())
		{
			description.AppendLine($"{(description.Length > 0 ? Environment.NewLine : string.Empty)}{LocalizePlural("history_detail_AssigneesAdded", addedAssignees.Length)}");
			description.AppendLine(string.Join(Environment.NewLine, addedAssignees));
		}

		DescriptionToDisplay = description.ToString();
	}

	#region properties

	private string _descriptionToDisplay;
	public string DescriptionToDisplay
	{
		get { return _descriptionToDisplay; }
		set { SetProperty(ref _descriptionToDisplay, value); }
	}

	private bool _isPhotoMode;
	public bool IsPhotoMode
	{
		get { return _isPhotoMode; }
		set { SetProperty(ref _isPhotoMode, value); }
	}

	private bool _isDescriptionVisible;
	public bool IsDescriptionVisible
	{
		get { return _isDescriptionVisible; }
		set { SetProperty(ref _isDescriptionVisible, value); }
	}

	private bool _displayPhotoTitle;
	public bool DisplayPhotoTitle
	{
		get { return _displayPhotoTitle; }
		set { SetProperty(ref _displayPhotoTitle, value); }
	}

	#endregion properties

	#region Commands

	private ICommand _displayFullScreen;
	public ICommand DisplayFullScreen => _displayFullScreen ?? (_displayFullScreen = new MvxCommand<SelectablePhotoViewModel>(ShowPhotoFullScreen));

	private void ShowPhotoFullScreen(SelectablePhotoViewModel photo)
	{
		// CurrentPhoto must be set before navigating so the full-screen view opens on the tapped
		// photo; annotation stays off in history details.
		PhotoService.CurrentPhoto = photo;
		ShowPhotoFullScreenViewModel(new()
		{
			CanAnnotatePhoto = false,
			IsInAnnotation = false,
			IsInCurrentIssue = true
		});
	}

	#endregion Commands

	#region Abstract/Virtual methods

	private IssueHistoryModel _history;
	public IssueHistoryModel History
	{
		get { return _history; }
		set { SetProperty(ref _history, value); }
	}

	#endregion Abstract/Virtual methods
}
