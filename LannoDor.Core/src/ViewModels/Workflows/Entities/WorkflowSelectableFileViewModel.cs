/*
 * A selectable file row that hands download and open-with to commands supplied by its creator,
 * passing its WorkflowFile so one shared command can serve many rows.
 */
using LannoDor.Client.Entities.Workflow;
using System.Windows.Input;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.Workflows.Entities;
public class WorkflowSelectableFileViewModel : BaseSelectableFileViewModel<WorkflowFile>
{
    private readonly ICommand _downloadCommand;
    private readonly ICommand _openWithCommand;
            
    public override DateTimeOffset? UploadedOn => _source.DateCreated;

    public WorkflowSelectableFileViewModel(WorkflowFile source, ICommand downloadCommand, ICommand openWithCommand, bool selected = false) : base(source)
    {
        _downloadCommand = downloadCommand;
        _openWithCommand = openWithCommand;
        Selected = selected;
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        // CanExecute asks the shared command about this specific file.
        DownloadCommand = CommandFactory.CreateCommand(() => _downloadCommand.ExecuteIfPossible(_source), () => _downloadCommand.CanExecute(_source));
        // Open-with receives a (file, sender) tuple, giving the handler both the file and the view
        // to anchor on; CanExecute is queried with the same tuple shape.
        OpenWithCommand = CommandFactory.CreateCommand<object>(sender => _openWithCommand.ExecuteIfPossible((_source, sender)),
            a => _openWithCommand.CanExecute((_source, a)));       
    }
}
