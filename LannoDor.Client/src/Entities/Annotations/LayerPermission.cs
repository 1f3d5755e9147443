namespace LannoDor.Client.Entities.Annotations
{
    /// <summary>
    /// Who may see and edit a layer. Some values go by a second name in parts of the app
    /// (Public_Read, Public_Write, SharedWith, Public); those are the same values.
    /// </summary>
    public enum LayerPermission
    {
        Private = 0,
        PublicReadOnly = 1,
        PublicWrite = 2,
        Shared = 3,
        Editable = 4,
        EditAndApprove = 5,
        Manage = 6,
        Public_Read = PublicReadOnly,
        Public_Write = PublicWrite,
        SharedWith = Shared,
        Public_Read_Write = PublicWrite,
        Public = PublicReadOnly,
    }
}
