using SQLite;

namespace LannoDor.Client.Entities.SheetText
{
    /// <summary>
    /// A piece of text found on a page, with its place as fractions of the page size. Rows point at
    /// their project, folder and document by the local row ids of those rows; the text is indexed
    /// for full-text search through FTSText.
    /// </summary>
    public class SheetText : ISheetText
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public long ProjectRowId { get; set; }

        [Indexed]
        public long? FolderRowId { get; set; }

        [Indexed]
        public long DocumentRowId { get; set; }

        public int PageIndex { get; set; }

        public float X { get; set; }

        public float Y { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// The column the full-text index is fed from: the text itself.
        /// </summary>
        public string FTSText
        {
            get => Text;
            set => Text ??= value;
        }
    }

    public class SheetTextWithKeyword : SheetText
    {
        /// <summary>
        /// The keyword the row was found with.
        /// </summary>
        public string Keyword { get; set; }
    }

    public interface ISheetText
    {
        float X { get; }

        float Y { get; }

        float Width { get; }

        float Height { get; }
    }
}
