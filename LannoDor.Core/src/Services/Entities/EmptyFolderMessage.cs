namespace LannoDor.Core.Services.Entities
{
    /// <summary>
    /// Whether the browse list shows its empty message, and the text to show instead of the
    /// default one (null keeps the default).
    /// </summary>
    public record EmptyFolderMessage(bool Show, string? Text);
}
