namespace LannoDor.Client.Entities
{
    public enum FavoritePermission
    {
        Private,
        Shared,
        Public,
        OnlyForPeople,
    }
}
