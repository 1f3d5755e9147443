namespace LannoDor.Core.Services.Entities
{
    /// <summary>
    /// Whether the browsed list shows its empty message, and the text to show (null for the
    /// default text).
    /// </summary>
    public class EmptyFolderMessage
    {
        public EmptyFolderMessage(bool isVisible, string text)
        {
            IsVisible = isVisible;
            Text = text;
        }

        public bool IsVisible { get; }

        public string Text { get; }
    }
}
