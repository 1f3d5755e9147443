/*
 * Shows three search-scope toggles (document names, folder names, document content) kept in step
 * with the search service, plus whether content search is offered for the current project. Each
 * toggle change is sent to the service without waiting for it, and Init subscribes to the service
 * so its values flow back into the toggles.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages;
using LannoDor.Core.Models;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels
{
    public class SearchInFilterViewModel : BaseViewModel
	{
		private ICommand _clearAllFiltersCommand;
		public ICommand ClearAllFiltersCommand => _clearAllFiltersCommand ??= new MvxCommand(ClearSearchFilters);

		private bool _searchInDocumentsName = false;
		public bool SearchInDocumentsName
		{
			get => _searchInDocumentsName;
			set
			{
				// SetProperty is true only for a real change, so setting the value already held
				// sends nothing to the service, and a value coming back from the service that
				// matches is not written again.
				if (SetProperty(ref _searchInDocumentsName, value))
				{
					_searchService.SetSearchInDocumentsName(value).FireAndForget();
				}
			}
		}
		private bool _searchInFoldersName = false;
		public bool SearchInFoldersName
		{
			get => _searchInFoldersName;
			set
			{
				if (SetProperty(ref _searchInFoldersName, value))
				{
					_searchService.SetSearchInFoldersName(value).FireAndForget();
				}
			}
		}
		private bool _searchInDocumentsContent = false;
		public bool SearchInDocumentsContent
		{
			get => _searchInDocumentsContent;
			set
			{
				if (SetProperty(ref _searchInDocumentsContent, value))
				{
					_searchService.SetSearchInDocumentsContent(value).FireAndForget();
				}
			}
		}

		private bool _documentContentSearchAvailable = false;
		public bool DocumentContentSearchAvailable
		{
			get => _documentContentSearchAvailable;
			private set => SetProperty(ref _documentContentSearchAvailable, value);
		}

		private readonly ProjectBrowseService _browseService;
		private readonly ProjectService _projectService;
		private readonly SearchService _searchService;

		public SearchInFilterViewModel(ProjectBrowseService browseService, ProjectService projectService, SearchService searchService)
		{
			_browseService = browseService;
			_projectService = projectService;
			_searchService = searchService;
		}

		/// <summary>
		/// Without this call the toggles keep their false defaults and never follow the service.
		/// </summary>
		public void Init()
		{
			Observe(_searchService.GetAndObserveSearchInDocumentsName(), (active) => SearchInDocumentsName = active);
			Observe(_searchService.GetAndObserveSearchInFoldersName(), (active) => SearchInFoldersName = active);
			Observe(_searchService.GetAndObserveSearchInDocumentsContent(), (active) => SearchInDocumentsContent = active);
		}

        public override async Task Initialize()
		{
			await base.Initialize();
			var project = await _projectService.GetSimpleProject(_browseService.GetCurrentProjectId().GetValueOrDefault());
			var settings = await _projectService.GetSettings(project.Id);
			// Content search is offered only when the project's search setting is ContentIndexed.
			DocumentContentSearchAvailable = settings.SearchSetting == ProjectSearchSetting.ContentIndexed;
		}

		void ClearSearchFilters()
		{
			// Clearing the filters turns every scope on rather than off, and each change is sent
			// to the service.
			SearchInDocumentsName = true;
			SearchInFoldersName = true;
			SearchInDocumentsContent = true;
		}
	}
}
