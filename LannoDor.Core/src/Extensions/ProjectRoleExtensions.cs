/*
 * Turns a ProjectRole into yes/no permissions, mostly through one equality or ordered comparison
 * against one of five named role values, with no state and no call order. Thresholds are shared
 * across many methods: several use >= ManagerForLayers and several use > Observer, so reordering
 * the enum shifts whole groups of permissions at once.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Core.Extensions;

public static class ProjectRoleExtensions
{
    /// <summary>
    /// Rules compare ProjectRole by its underlying value, so the order of enum members sets what
    /// each role may do.
    /// </summary>
    public static bool CanOnlySeeHisOwnLayers(this ProjectRole role) => role == ProjectRole.ObserverOnlyHisOwnData;
    
    /// <summary>
    /// Smart links, link sharing, issue categories and editing other users' items all share this
    /// ManagerForLayers threshold.
    /// </summary>
    public static bool CanEditSmartLinks(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;

    public static bool CanBeSharedALayer(this ProjectRole role) => role >= ProjectRole.Observer;

    /// <summary>
    /// The strict &gt; leaves out Observer itself, unlike the &gt;= in CanBeSharedALayer, so an
    /// Observer can receive a shared layer but cannot share its own.
    /// </summary>
    public static bool CanShareHisLayers(this ProjectRole role) => role > ProjectRole.Observer;

    /// <summary>
    /// The &gt;= includes ObserverOnlyHisOwnData, the one role for which CanOnlySeeHisOwnLayers is
    /// true.
    /// </summary>
    public static bool CanSeeAllRevisions(this ProjectRole role) => role >= ProjectRole.ObserverOnlyHisOwnData;

    public static bool CanShareWithALink(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;

    public static bool CanManageIssueCategories(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;

    public static bool CanManageIssueLists(this ProjectRole role) => role >= ProjectRole.ManagerForIssues;

    public static bool CanManageIssueLocations(this ProjectRole role) => role >= ProjectRole.ManagerForIssues;

    public static bool CanManageIssueCustomRelations(this ProjectRole role) => role >= ProjectRole.ObserverOnlyHisOwnData;

    public static bool CanManageIssueCustomValues(this ProjectRole role) => role >= ProjectRole.ManagerForIssues;

    public static bool CanMakePublicOrPrivate(this ProjectRole role) => role > ProjectRole.Observer;

    public static bool CanCreateAnIssue(this ProjectRole role) => role >= ProjectRole.ObserverOnlyHisOwnData;

    public static bool CanEditOtherIssues(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;

    public static bool CanEditOtherAnnotations(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;

    public static bool CanEditOtherGroups(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;
    
    public static bool CanEditOtherLayers(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;

    public static bool CanEditSmartPathSnapshots(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;
    
    public static bool CanReadSmartPathSnapshots(this ProjectRole role) => role >= ProjectRole.Observer;

    /// <summary>
    /// A takeoff administrator edits every takeoff snapshot, as CanEditSmartPathSnapshots allows.
    /// </summary>
    public static bool IsTakeoffAdmin(this ProjectRole role) => role.CanEditSmartPathSnapshots();

    public static bool HasDailyReportsAccess(this ProjectRole role) => role >= ProjectRole.Responder;

    /// <summary>
    /// Strictly above Responder, so a Responder has access but is a collaborator and not a manager.
    /// </summary>
    public static bool IsDailyReportManager(this ProjectRole role) => role > ProjectRole.Responder;

    /// <summary>
    /// This is equality, not a range, so with IsDailyReportManager every role that passes
    /// HasDailyReportsAccess is exactly one of manager or collaborator.
    /// </summary>
    public static bool IsDailyReportCollaborator(this ProjectRole role) => role == ProjectRole.Responder;

    public static bool CanAddDailyReport(this ProjectRole role) => role > ProjectRole.Observer;
    
    public static bool HasWorkflowAccess(this ProjectRole role) => role >= ProjectRole.Observer;
    
    /// <summary>
    /// Observer is the workflow responder; Responder is the workflow collaborator.
    /// </summary>
    public static bool IsWorkflowResponder(this ProjectRole role) => role == ProjectRole.Observer;
    
    /// <summary>
    /// This is the same test as IsDailyReportCollaborator, but it is a separate expression, so
    /// changing one leaves the other unchanged.
    /// </summary>
    public static bool IsWorkflowCollaborator(this ProjectRole role) =>  role == ProjectRole.Responder;
    
    /// <summary>
    /// Workflow management uses ManagerForIssues, while CanEditOtherLayers and HasPlanAccess use
    /// ManagerForLayers, so moving one threshold does not move the other.
    /// </summary>
    public static bool IsWorkflowManager(this ProjectRole role) =>  role >= ProjectRole.ManagerForIssues;
    
    public static bool CanCreateWorkflow(this ProjectRole role) => role > ProjectRole.Observer;

    public static bool HasCustomFormsAccess(this ProjectRole role) => role >= ProjectRole.Responder;

    public static bool HasPlanAccess(this ProjectRole role) => role >= ProjectRole.ManagerForLayers;
}
