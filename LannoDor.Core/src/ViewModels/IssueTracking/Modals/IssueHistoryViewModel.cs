/*
 * Lists an issue's history; tapping an entry opens the detail modal with the entry serialized, and
 * only entries with HasDetails can be tapped.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueHistoryViewModel : BaseIssueTrackingViewModel
{
	#region Commands

	private ICommand _itemSelected;
	public ICommand ItemSelected
	{
		get { return _itemSelected ?? (_itemSelected = new MvxCommand<IssueHistoryModel>(item => { ShowModalViewModel<IssueHistoryDetailViewModel>(false, null, item.Serialize()); }, item => item.HasDetails)); }
	}

	#endregion Commands
}
