/*
 * Wraps an IssueFile as a selectable file row. Its download and open-with commands delegate to
 * commands supplied by the owner, which receive the wrapped file.
 */
using System.Windows.Input;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class SelectableIssueFileViewModel : BaseSelectableFileViewModel<IssueFile>
    {
        private readonly ICommand _downloadCommand;
        private readonly ICommand _openWithCommand;

        public override DateTimeOffset? UploadedOn => _source.UploadedOn;

        public SelectableIssueFileViewModel(IssueFile source, ICommand downloadCommand, ICommand openWithCommand, bool selected = false) : base(source)
        {
            _downloadCommand = downloadCommand;
            _openWithCommand = openWithCommand;
            Selected = selected;
        }

        protected override void InitCommands()
        {
            base.InitCommands();
            // Both execute and can-execute pass the wrapped file, so the owner's command decides
            // availability for each file.
            DownloadCommand = CommandFactory.CreateCommand(() => _downloadCommand.ExecuteIfPossible(_source), () => _downloadCommand.CanExecute(_source));
            // The file and the sender are passed together as a tuple, for both execute and
            // can-execute.
            OpenWithCommand = CommandFactory.CreateCommand<object>(sender => _openWithCommand.ExecuteIfPossible((_source, sender)), a => _openWithCommand.CanExecute((_source, a)));
        }
    }
}
