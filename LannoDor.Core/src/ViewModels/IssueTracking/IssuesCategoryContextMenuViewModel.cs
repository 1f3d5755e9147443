/*
 * Context menu for items in the issue category picker. Its one destructive Delete entry passes the
 * chosen item to the picker's delete category command.
 */
using System.Collections.Generic;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.IssueTracking.Modals;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class
        IssuesCategoryContextMenuViewModel : AbstractContextMenu<IssueSelectCategoryViewModel,
        SelectableIssueListItemViewModel>
    {
        protected override IList<ContextMenuItem> InitMenuItems()
        {
            return new List<ContextMenuItem>
            {
                new ContextMenuItem{Action = DeleteAction, ContextColorType = ContextColorType.Destructive, ImageUrl = "icon_delete", Name = Localize("delete")}
            };
        }

        /// <summary>
        /// Assumes the menu is opened from an IssueSelectCategoryViewModel; the item is passed
        /// unchanged as the command parameter.
        /// </summary>
        private void DeleteAction(BaseViewModel callingViewModel, SelectableItemViewModel value)
        {
            (callingViewModel as IssueSelectCategoryViewModel).DeleteCategoryCommand.Execute(value);
        }
    }
}
