/*
 * A removable filter pill showing "Prefix: SelectedFilterText", such as "Status: Open"; its close
 * command publishes ClearFilterMessage carrying SelectedFilterId so a subscriber can drop that
 * filter.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Messages.Workflow;
using System.Windows.Input;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Workflows.Entities;
public class WorkflowFilterPillViewModel : ItemViewModel
{
    public string FilterText => Prefix + ": " + SelectedFilterText;

    public string Prefix { get; set; }
    public Guid SelectedFilterId { get; set; }
    public string SelectedFilterText { get; set; }
    public ICommand CloseCommand { get; set; }
    public bool IsGrouping { get; set; }

    /// <summary>
    /// Resolved without a null check, so constructing a pill requires the IoC provider to be set
    /// up.
    /// </summary>
    private readonly IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

    public WorkflowFilterPillViewModel() : base()
    {
        InitCommands();
    }

    private void InitCommands()
    {
        CloseCommand = CommandFactory.CreateCommand(SendClearFilterMessage);
    }

    private void SendClearFilterMessage()
    {
		_messenger.Publish(new ClearFilterMessage(this, SelectedFilterId));
    }
}
