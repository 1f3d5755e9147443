/*
 * Base for screens that switch a browse list between documents, folders and projects. The current
 * document and folder names arrive either through Prepare from a legacy navigation model or
 * through Init, and each title is shown only while its name is non-empty. The three commands each
 * pass a fixed list source to SelectListSource, which subclasses implement to apply the switch.
 */
using MvvmCross.Commands;
using System.Reactive.Linq;
using System.Windows.Input;
using LannoDor.Core.Messages;
using LannoDor.Core.Extensions;
using LannoDor.Core.Models;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels
{
	public abstract class BrowseListSourceFilterViewModel : BaseViewModel
	{
		public abstract string DocumentTitle { get; }
		public abstract string FolderTitle { get; }

		public bool IsDocumentTitleVisible => !string.IsNullOrEmpty(DocumentName);
		public bool IsFolderTitleVisible => !string.IsNullOrEmpty(FolderName);

		#region COMMANDS

		public ICommand ForceDocumentListCommand { get; private set; }
		public ICommand ForceFolderListCommand { get; private set; }
		public ICommand ForceProjectListCommand { get; private set; }

		#endregion

		protected string DocumentName { get; private set; }
		protected string FolderName { get; private set; }

		public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
		{
			DocumentName = parameter.Get("documentName");
			FolderName = parameter.Get("folderName");
		}

		/// <summary>
		/// Both arguments default to null, so calling Init with none hides both titles.
		/// </summary>
		public void Init(string documentName = null, string folderName = null)
		{
			DocumentName = documentName;
			FolderName = folderName;
		}

		protected override void InitCommands()
		{
			base.InitCommands();

			ForceDocumentListCommand = CommandFactory.CreateCommand(() => SelectListSource(BrowseListSource.Document));
			ForceFolderListCommand = CommandFactory.CreateCommand(() => SelectListSource(BrowseListSource.Folder));
			ForceProjectListCommand = CommandFactory.CreateCommand(() => SelectListSource(BrowseListSource.Project));
		}

		protected abstract void SelectListSource(BrowseListSource listSource);

	}
}
