namespace LannoDor.Client.Entities
{
    /// <summary>
    /// 1 (Active) is what the local database gives projects stored before the status existed.
    /// </summary>
    public enum ProjectStatusType
    {
        None = 0,
        Active = 1,
        Archive = 2,
        Closed = 3,
        Deleted = 4,
    }
}
