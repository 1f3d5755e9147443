/*
 * Lets the user pick versions, tags and annotations to filter a project by, and keeps counts of
 * the picks and which of three tabs is open. The item collections live in ProjectBrowseService,
 * and this class only reads them and toggles their Selected flags. The constructor subscribes to
 * the SelectedChanged stream of every item in the collections at that moment, so each toggle
 * re-raises the three counts. Prepare stores the project id. Initialize loads the role that gates
 * the versions tab and then picks the opening tab from the counts. The three *SelectionActive
 * setters keep at most one tab active.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using Models.Navigation;

namespace LannoDor.Core.ViewModels;

public class FilterViewModel : BaseViewModel
{
    private readonly ProjectBrowseService _projectBrowseService;
    private readonly ProjectService _projectService;

    private ProjectRole _projectRole;
    private Guid _projectId;

    public FilterViewModel(ProjectBrowseService projectBrowseService, ProjectService projectService)
    {
        _projectBrowseService = projectBrowseService;
        _projectService = projectService;

        // Only items present when the view model is built are subscribed to here.
        var observables = Versions.Select(x => x.SelectedChanged()).Concat(Tags.Select(x => x.SelectedChanged()))
            .Concat(Annotations.Select(a => a.SelectedChanged()));

        Observe(observables.Merge(), _ => UpdateNbSelected());
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        _projectId = parameter.Get("projectId", p => p.SafeToGuid());
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        // With no project id, _projectRole keeps its default value and no project lookup is made.
        if (_projectId != default)
        {
            var project = await _projectService.GetSimpleProject(_projectId);
            if (project != null)
            {
                _projectRole = project.ProjectRole;
            }
            // CanOpenVersion reads _projectRole, so the command's enabled state must be re-queried
            // once the role is known.
            DisplayVersions.RaiseCanExecuteChanged();
        }
        DetermineWhichTabToShow();
    }

    public System.Collections.ObjectModel.ObservableCollection<SelectableVersionItemViewModel> Versions => _projectBrowseService.GetObservableVersions();

    public System.Collections.ObjectModel.ObservableCollection<SelectableTagItemViewModel> Tags => _projectBrowseService.GetObservableTags();

    public System.Collections.ObjectModel.ObservableCollection<SelectableAnnotationItemViewModel> Annotations => _projectBrowseService.GetObservableAnnotations();

    /// <summary>
    /// Versions win when allowed and they are tied for the most picks, or when nothing else is
    /// picked. Otherwise tags win ties with annotations. Example: with versions allowed and 2
    /// versions, 3 tags and 0 annotations, 2 &gt;= 3 fails and tags are non-zero, so the tags tab
    /// opens. With all counts at 0, versions open.
    /// </summary>
    private void DetermineWhichTabToShow()
    {
        var displayVersions = CanOpenVersion() &&
               ((NbSelectedVersions >= NbSelectedTags && NbSelectedVersions >= NbSelectedAnnotations)
                || (NbSelectedTags == 0 && NbSelectedAnnotations == 0));
        VersionSelectionActive = displayVersions;

        // When displayVersions is true, the VersionSelectionActive setter has already cleared the
        // other two flags.
        if (!displayVersions)
        {
            TagSelectionActive = NbSelectedTags >= NbSelectedAnnotations;
            AnnotationSelectionActive = !TagSelectionActive;
        }
    }

    private bool CanOpenVersion()
    {
        return _projectRole.CanSeeAllRevisions();
    }

    private bool _tagSelectionActive;
    public bool TagSelectionActive
    {
        get => _tagSelectionActive;
        set
        {
            // Only a real change to true clears the others. Setting false leaves them as they are.
            if (SetProperty(ref _tagSelectionActive, value) && _tagSelectionActive)
            {
                VersionSelectionActive = false;
                AnnotationSelectionActive = false;
            }
        }
    }
    private bool _versionSelectionActive;
    public bool VersionSelectionActive
    {
        get => _versionSelectionActive;
        set
        {
            if (SetProperty(ref _versionSelectionActive, value) && _versionSelectionActive)
            {
                TagSelectionActive = false;
                AnnotationSelectionActive = false;
            }
        }
    }
    private bool _annotationSelectionActive;
    public bool AnnotationSelectionActive
    {
        get => _annotationSelectionActive;
        set
        {
            if (SetProperty(ref _annotationSelectionActive, value) && _annotationSelectionActive)
            {
                TagSelectionActive = false;
                VersionSelectionActive = false;
            }
        }
    }

    /// <summary>
    /// Each count enumerates its collection on every read, and UpdateNbSelected tells bindings when
    /// to read again.
    /// </summary>
    public int NbSelectedTags => Tags.Count(x => x.Selected);

    public int NbSelectedVersions => Versions.Count(x => x.Selected);

    public int NbSelectedAnnotations => Annotations.Count(x => x.Selected);

    private ICommand _displayTags;

    public ICommand DisplayTags => _displayTags ??= new MvxCommand(() => TagSelectionActive = true);

    private IMvxCommand _displayVersions;

    public IMvxCommand DisplayVersions =>
        _displayVersions ??= new MvxCommand(() => VersionSelectionActive = true, CanOpenVersion);

    private IMvxCommand _displayAnnotations;

    public IMvxCommand DisplayAnnotations => _displayAnnotations ??= new MvxCommand(() => AnnotationSelectionActive = true);

    private ICommand _clearAllFilters;
    
    /// <summary>
    /// Clears through the service, then re-raises the three counts.
    /// </summary>
    public ICommand ClearAllFilters => _clearAllFilters ??= new MvxCommand(() =>
    {
        _projectBrowseService.ClearFilters();
        UpdateNbSelected();
    });

    private ICommand _itemSelected;
    
    /// <summary>
    /// Flips the flag. Counts then refresh through the SelectedChanged subscription set up in the
    /// constructor.
    /// </summary>
    public ICommand ItemSelected => _itemSelected ??= new MvxCommand<SelectableItemViewModel>((item) => item.Selected = !item.Selected);
    
    private void UpdateNbSelected()
    {
        RaisePropertyChanged(() => NbSelectedVersions);
        RaisePropertyChanged(() => NbSelectedTags);
        RaisePropertyChanged(() => NbSelectedAnnotations);
    }
}
