/*
 * Lets the user choose one priority for the current issue. StartAsync must run first to fill
 * Priorities and mark the item whose Id matches the issue's priority. ItemSelected keeps at most
 * one item selected. OkCommand sends the change only when the selection differs, and closes the
 * modal on success or when nothing changed.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueSelectPriorityViewModel : BaseIssueTrackingViewModel
    {
        private readonly ObservableList<SelectableIssuePriorityViewModel> _priorities = new();
        private ICommand _itemSelected;
        private IMvxCommand _okCommand;

        public ObservableList<SelectableIssuePriorityViewModel> Priorities => _priorities;

        public override async Task StartAsync()
        {
            await base.StartAsync();

            // The match is by Id, so an issue without a priority opens with no item selected.
            var vms = IssueTrackingService.IssuePriorities.Select(
                ip => new SelectableIssuePriorityViewModel(ip)
                {
                    Selected = IssueTrackingService.CurrentIssue.IssuePriority?.Id == ip.Id
                }).ToArray();

            Priorities.AddRange(vms);
        }

        public ICommand ItemSelected => _itemSelected ??= new MvxCommand<SelectableIssuePriorityViewModel>(
            item =>
            {
                // You can't select the already selected option.
                if (item.Selected)
                {
                    return;
                }

                // The early return above means this always sets the item to true; the loop then
                // clears every other item, leaving exactly one selected.
                item.Selected = !item.Selected;

                foreach (var p in Priorities)
                {
                    if (p == item && item.Selected)
                    {
                        continue;
                    }

                    p.Selected = false;
                }
            });

        public IMvxCommand OkCommand => _okCommand ??= new MvxAsyncCommand(
            async () =>
            {
                var priority = Priorities.FirstOrDefault(p => p.Selected);
                // Ids are compared with null propagation, so no selection on an issue without a
                // priority also counts as unchanged and just closes.
                if (IssueTrackingService.CurrentIssue.IssuePriority?.Id == priority?.Id)
                {
                    // No need to update if no different option was selected.
                    await NavigationService.Close(this);
                    return;
                }

                var oldValue = IssueTrackingService.CurrentIssue.IssuePriority?.Id;

                bool success;
                using (Progress())
                {
                    success = await IssueTrackingService.UpdateCurrentIssue("PriorityId", priority?.Id, oldValue);
                }

                // A failed update leaves the modal open.
                if (success)
                {
                    await NavigationService.Close(this);
                }
            });
    }
}
