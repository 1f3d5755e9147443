namespace LannoDor.Core.Services.Entities
{
  /// <summary>
  /// One file to add to a zip archive, with its source path and the name it gets inside the
  /// archive.
  /// </summary>
  public class ZipFileEntry
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ZipFileEntry"/> class.
    /// </summary>
    /// <param name="sourceFileName">The fully qualified path name of the file to import.</param>
    /// <param name="entryName">The file name as is should appear in the Zip file.</param>
    public ZipFileEntry(string sourceFileName, string entryName)
    {
      SourceFileName = sourceFileName;
      EntryName = entryName;
    }

    /// <summary>
    /// The fully qualified path name of the source file
    /// </summary>
    public string SourceFileName { get; private set; }

    /// <summary>
    /// The name of the file's entry within the zip file
    /// </summary>
    public string EntryName { get; private set; }
  }
}
