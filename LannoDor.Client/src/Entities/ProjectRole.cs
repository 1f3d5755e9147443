namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A user's role in a project. Rules compare roles by value, so the order matters: each role
    /// may do what the roles below it may. The stored values follow the local database's
    /// migrations (1 is the reviewer who sees only their own data, 2 the one who also sees public
    /// annotations). Some parts of the app name roles otherwise; those names are the same values.
    /// </summary>
    public enum ProjectRole
    {
        Unsubscribed = 0,
        ObserverOnlyHisOwnData = 1,
        Observer = 2,
        Responder = 3,
        ManagerForIssues = 4,
        ManagerForLayers = 5,
        Admin = 6,
        Owner = 7,
        OrganizationOwner = 8,
        None = Unsubscribed,
        Client = ObserverOnlyHisOwnData,
        Viewer = Observer,
        Consultant = Observer,
        StandardUser = Responder,
        Editor = ManagerForIssues,
        SiteManager = ManagerForIssues,
        ProjectManager = ManagerForLayers,
        NoAccess = Unsubscribed,
        Employee = Responder,
    }
}
