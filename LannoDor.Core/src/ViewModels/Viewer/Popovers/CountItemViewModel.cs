/*
 * A list row for one count annotation group that exposes the group's name, color and count data,
 * and writes edits straight into the wrapped AnnotationGroup. Rename, color and delete commands
 * are enabled only when the current account owns the group or the annotation service allows
 * editing other groups; manage-layer is gated the same way. Rename and color changes are saved
 * through UpdateCountAnnotationGroup, and delete asks for confirmation before removing the group
 * by id. Manage-layer and select only invoke actions that the owner of the row assigns.
 */
using System;
using System.Threading.Tasks;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.ViewModels.Browse;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class CountItemViewModel : SelectableItemViewModel
{
    private readonly IAsyncAlert _asyncAlert = Mvx.IoCProvider.Resolve<IAsyncAlert>();
    private readonly IMvxLanguageBinder _localize = Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
    private readonly IAnnotationService _annotationService = Mvx.IoCProvider.Resolve<IAnnotationService>();
    private readonly AccountService _accountService = Mvx.IoCProvider.Resolve<AccountService>();

    private int _count;
    private AnnotationGroup _annotationGroup;
    private Count _countInfo;

    public int Count
    {
        get { return _count; }
        set { SetProperty(ref _count, value); }
    }

    public string GroupName
    {
        // GroupName and Color read through AnnotationGroup, so they throw until a group is set.
        get => AnnotationGroup.GroupName;
        set
        {
            AnnotationGroup.GroupName = value;
            // The group is changed in place, so SetProperty never fires for AnnotationGroup; both
            // notifications are raised by hand.
            RaisePropertyChanged(() => GroupName);
            RaisePropertyChanged(() => AnnotationGroup);
        }
    }

    public AnnotationGroup AnnotationGroup
    {
        get { return _annotationGroup; }
        set { SetProperty(ref _annotationGroup, value); }
    }

    public Color Color
    {
        // The color is stored in the group as an int and converted by Color.FromInt and ToInt.
        get => Color.FromInt(AnnotationGroup.GroupColor);
        set
        {
            AnnotationGroup.GroupColor = value.ToInt();
            RaisePropertyChanged(() => Color);
            RaisePropertyChanged(() => AnnotationGroup);
        }
    }

    public Count CountInfo
    {
        get { return _countInfo; }
        set
        {
            // Data is serialized again only when the value really changes; a null CountInfo writes
            // null Data.
            if (SetProperty(ref _countInfo, value))
                AnnotationGroup.Data = _countInfo?.Serialize();
        }
    }

    /// <summary>
    /// Needs a signed-in account, because Account.Id is read without a null check.
    /// </summary>
    public bool IsOwner => AnnotationGroup.OwnerId == _accountService.Account.Id;
    public bool CanEdit => IsOwner || _annotationService.CanEditOtherGroups;
    /// <summary>
    /// Holds whether the color popover is open and flips on each toggle; it raises no change
    /// notification.
    /// </summary>
    public bool ColorSelectorVisible { get; set; }

    public ICommand RenameGroupCommand { get; private set; }
    public ICommand ManageLayerCommand { get; private set; }
    public ICommand ToggleColorCommand { get; private set; }
    public ICommand ChangeColorCommand { get; private set; }
    public ICommand DeleteCommand { get; private set; }
    public ICommand SelectCommand { get; private set; }
    public Action<CountItemViewModel> ManageLayerAction { get; set; }
    public Action<CountItemViewModel> SelectAction { get; set; }
    public CountItemViewModel(AnnotationGroup annotationGroup, Count countInfo)
    {
        // The group is assigned first, because the CountInfo setter writes into
        // AnnotationGroup.Data.
        AnnotationGroup = annotationGroup;
        CountInfo = countInfo;
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        RenameGroupCommand = CommandFactory.CreateAsyncCommand(Rename, () => CanEdit);
        // ManageLayerAction is called without a null check and must be set before this command
        // runs; SelectAction below may be null.
        ManageLayerCommand = CommandFactory.CreateCommand(() => ManageLayerAction.Invoke(this), () => CanEdit);
        ToggleColorCommand = CommandFactory.CreateCommand<object>(ToggleColor, _ => CanEdit);
        ChangeColorCommand = CommandFactory.CreateAsyncCommand<Color>(Changecolor, _ => CanEdit);
        DeleteCommand = CommandFactory.CreateAsyncCommand(Delete, () => CanEdit);
        SelectCommand = CommandFactory.CreateCommand(() =>
        {
            SelectAction?.Invoke(this);
        });
    }

    private async Task Rename()
    {
        var newName = await _asyncAlert.Prompt(_localize.GetText("count_name_group"), string.Empty, _localize.GetText("ok"), _localize.GetText("cancel"), "", false, false, false,
            false, GroupName);
        // A cancelled or empty prompt leaves the name unchanged and skips the save.
        if (string.IsNullOrEmpty(newName))
            return;
        GroupName = newName;
        await _annotationService.UpdateCountAnnotationGroup(AnnotationGroup, CountInfo);
    }

    private void ToggleColor(object originalView)
    {
        ColorSelectorVisible = !ColorSelectorVisible;
        if (ColorSelectorVisible)
        {
            // Any color popover already open in this context is closed before a new one is shown.
            NavigationService.ChangePresentation(new MvxCloseContextPresentationHint(SelectCountColorViewModel.StaticContext));
            OpenColorSelector(originalView);
        }
        else
        {
            NavigationService.ChangePresentation(new MvxCloseContextPresentationHint(SelectCountColorViewModel.StaticContext));
        }
    }

    private void OpenColorSelector(object originalView)
    {
        NavigationService.ChangePresentation(new ShowPopoverViewModelHint<SelectCountColorViewModel>(
            SelectCountColorViewModel.StaticContext, originalView, this));
    }

    private async Task Changecolor(Color color)
    {
        // The Color setter updates the group in place, so the save that follows sends the new
        // color.
        Color = color;
        await _annotationService.UpdateCountAnnotationGroup(AnnotationGroup, CountInfo);
    }

    private async Task Delete()
    {
        var result = await _asyncAlert.ShowSystem(_localize.GetText("count_delete_title"), string.Format(_localize.GetText("count_delete_message"), GroupName), _localize.GetText("delete"), _localize.GetText("no"));
        if (!result)
            return;
        // Only the stored group is removed here; this row stays until its owner drops it.
        await _annotationService.RemoveCountGroup(AnnotationGroup.Id);
    }
}
