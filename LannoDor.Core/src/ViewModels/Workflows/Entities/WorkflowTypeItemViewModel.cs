/*
 * A display item for one workflow type in a picker, with selection, ad and badge flags and an
 * accessibility identifier.
 */
using MvvmCross;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Workflows.Entities;
public class WorkflowTypeItemViewModel
{
    public WorkflowType WorkflowType { get; }
    public bool ShowBadge { get; }
    public bool IsSelected { get; set; }
    public bool IsAd { get; set; }
    public string BadgeLocalizeKey { get; set; }
    public Guid Id => WorkflowType.Id;
    public string AccessibilityIdentifier { get; set; }

    /// <summary>
    /// Read-only types are looked up by a key built from the singular name, so "Site Visit" becomes
    /// "site_visit_localized_title"; other types show NamePlural as is. The language binder is
    /// resolved on every read.
    /// </summary>
    public string LocalizedTitle => WorkflowType.IsReadOnly
        ? Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>().GetText(WorkflowType.NameSingular.Replace(" ", "_").ToLower() + "_localized_title")
        : WorkflowType.NamePlural;
    

    public WorkflowTypeItemViewModel(WorkflowType workflowType, bool showBadge, string badgeLocalizeKey, string accessibilityIdentifier)
    {
        WorkflowType = workflowType;
        ShowBadge = showBadge;
        BadgeLocalizeKey = badgeLocalizeKey;
        AccessibilityIdentifier = accessibilityIdentifier;
    }
}
