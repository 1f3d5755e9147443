namespace LannoDor.Client.Entities
{
    public enum ProjectStatusType
    {
        Active,
        Archive,
        Closed,
        Deleted,
    }
}
