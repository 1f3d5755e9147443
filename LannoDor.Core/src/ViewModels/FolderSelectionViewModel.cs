/*
 * Builds a breadcrumb menu of the folder screens on the navigation stack, so the user can jump
 * back to one of them. StartAsync waits for the first browse context and loads the project name
 * for the header. It then turns each FolderViewModel on the stack into a title and gives each
 * entry a pop action that goes back by the right number of views. The last entry gets no action,
 * so picking it through FolderSelected does nothing.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels;

public class FolderSelectionViewModel : BaseViewModel
{
    private readonly INavigationStackService _navigationStackService;
    private readonly ProjectBrowseService _projectBrowseService;
    private readonly ProjectService _projectService;
    private string _foldersHeaderWithProjectName;
    private ObservableCollection<MenuItem> _folderItems;
    private ICommand _folderSelected;

    public FolderSelectionViewModel(INavigationStackService navigationStackService,
        ProjectBrowseService projectBrowseService, ProjectService projectService)
    {
        _navigationStackService = navigationStackService;
        _projectBrowseService = projectBrowseService;
        _projectService = projectService;
    }

    public override async Task StartAsync()
    {
        var navigationStackViewModels = _navigationStackService
            .GetNavigationStackViewModels();

        // Awaiting an observable yields its last value on completion, so Take(1) makes this finish
        // on the first context emitted.
        var context = await _projectBrowseService.GetAndObserveContextLoaded().Take(1);
        var project = await _projectService.GetSimpleProject(context.ProjectId);
        // In favorites, a root folder shows its own title rather than the generic project-root
        // label.
        var isInFavorites = context.ContextType == ContextType.Favorites;
        
        // Get the breadcrump titles of the folders we should display.
        var titles = navigationStackViewModels.OfType<FolderViewModel>()
            .Select(x => GetTitleToDisplay(x, isInFavorites)).ToArray();
        
        var folders = new List<MenuItem>();
        
        FoldersHeaderWithProjectName = string.Format(Localize("folderselection_folders_of"), project.Name);

        for (var i = 0; i < titles.Length; i++)
        {
            var title = titles[i];
            var m = new MenuItem
            {
                Name = title
            };

            // Counted from the end of the title list. Example: with 3 titles, i = 0 pops 3, i = 1
            // pops 2, and i = 2 gives 1 and gets no action.
            var numberOfViewsToPopToGoToThisViewModel = titles.Length - i;
            if (numberOfViewsToPopToGoToThisViewModel != 1)
            {
                m.Action = () => Pop(numberOfViewsToPopToGoToThisViewModel);
            }

            folders.Add(m);
        }

        FolderItems = new ObservableCollection<MenuItem>(folders);
    }

    public string FoldersHeaderWithProjectName
    {
        get => _foldersHeaderWithProjectName;
        set => SetProperty(ref _foldersHeaderWithProjectName, value);
    }

    /// <summary>
    /// Search screens show the localized label plus the query in parentheses. A project root shows
    /// the localized root label, except in favorites. Any other folder shows its own title.
    /// </summary>
    private string GetTitleToDisplay(FolderViewModel viewmodel, bool isInFavorites)
    {
        if (viewmodel.IsSearch)
        {
            return Localize("folderselection_search_results") + " (" + viewmodel.SearchQuery + ")";
        }

        if (viewmodel.IsProjectRoot)
        {
            return isInFavorites ? viewmodel.Title : Localize("folderselection_project_root");
        }

        return viewmodel.Title;
    }

    public ObservableCollection<MenuItem> FolderItems
    {
        get => _folderItems;
        set => SetProperty(ref _folderItems, value);
    }

    public ICommand FolderSelected =>
        _folderSelected ??= new MvxCommand<MenuItem>(folderItem => { folderItem.Action?.Invoke(); });

    private void Pop(int numberOfViewsToPop)
    {
        // Popping is done as a presentation hint carrying the view count, not through ordinary
        // close navigation.
        NavigationService.ChangePresentation(new PopViewHint(numberOfViewsToPop));
    }
}
