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
        /// The column the full-text index is fed from: the characters of Text, separated by spaces
        /// ("beam" is stored as "b e a m"), so that a search for any run of characters, sent as the
        /// phrase of its characters, finds it inside words too.
        /// </summary>
        public string FTSText
        {
            get => Text == null ? null : string.Join(" ", Text.ToCharArray());
            set => Text ??= value == null ? null : new string(value.Where((_, i) => i % 2 == 0).ToArray());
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
