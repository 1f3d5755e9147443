/*
 * Maps each IssueHistoryEvent to the resource name of its icon for MvvmCross bindings, so a
 * history list can show a picture per event kind. Several events share one icon, and any event
 * without its own case gets the generic history icon.
 */
using MvvmCross.Converters;
using LannoDor.Client.Entities.IssueTracking;
using System;

namespace LannoDor.Converters
{
    public class IssueHistoryEventToIconConverter : MvxValueConverter<IssueHistoryEvent>
    {
        protected override object Convert(IssueHistoryEvent value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            switch (value)
            {
                case IssueHistoryEvent.Open:
                    return "res:iconIssueHistoryCreated";
                case IssueHistoryEvent.Resolved:
                    // Resolved reuses the general selection icon instead of an issue-history icon.
                    return "res:icon_selected";
                case IssueHistoryEvent.Pullback:
                    return "res:iconIssueHistoryPulledback";
                case IssueHistoryEvent.Rejected:
                    return "res:iconIssueHistoryRejected";
                case IssueHistoryEvent.AcceptRemoveFlags:
                // Explicit and implicit acceptance show the same accepted icon.
                case IssueHistoryEvent.AcceptRemoveFlagsImplicitly:
                    return "res:iconIssueHistoryAccepted";
                case IssueHistoryEvent.RemoveFlags:
                    return "res:iconIssueHistoryReopened";
                // The three RemoveFlags variants and AddFlagObsolete all resolve to the closed
                // icon, while plain RemoveFlags shows reopened.
                case IssueHistoryEvent.RemoveFlagsReclassified:
                case IssueHistoryEvent.RemoveFlagsRemoved:
                case IssueHistoryEvent.RemoveFlagsDefault:
                    return "res:iconIssueHistoryClosed";
                case IssueHistoryEvent.AddFlagObsolete:
                    return "res:iconIssueHistoryClosed";
                // Any other event value, including ones added later, falls back to the generic
                // history icon.
                default:
                    return "res:iconIssueHistory";
            }
        }
    }
}
