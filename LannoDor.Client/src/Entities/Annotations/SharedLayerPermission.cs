namespace LannoDor.Client.Entities.Annotations
{
    /// <summary>
    /// What one user may do on a layer shared with them.
    /// </summary>
    [System.Flags]
    public enum SharedLayerPermission
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = Read | Write,
        EDIT = Write,
    }
}
