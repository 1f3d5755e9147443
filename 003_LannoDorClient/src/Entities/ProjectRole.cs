namespace LannoDor.Client.Entities
{
    public enum ProjectRole
    {
        None,
        Unsubscribed,
        Viewer,
        Observer,
        ObserverOnlyHisOwnData,
        Client,
        Consultant,
        Responder,
        StandardUser,
        Editor,
        ManagerForIssues,
        SiteManager,
        ManagerForLayers,
        ProjectManager,
        Admin,
        Owner,
        OrganizationOwner,
    }
}
