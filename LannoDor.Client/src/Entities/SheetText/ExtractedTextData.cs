namespace LannoDor.Client.Entities.SheetText
{
    /// <summary>
    /// One text item of a document's extracted-text file, as the processing service writes it.
    /// </summary>
    public class ExtractedTextData
    {
        public int PageIndex { get; set; }

        public float X { get; set; }

        public float Y { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public string Text { get; set; }
    }
}
