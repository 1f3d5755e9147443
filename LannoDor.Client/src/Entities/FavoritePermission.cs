namespace LannoDor.Client.Entities
{
    public enum FavoritePermission
    {
        Private,
        Shared,
        Public,
        // Shared with the chosen users: the sharing screen names it Shared, FavoriteService OnlyForPeople.
        OnlyForPeople = Shared,
    }
}
