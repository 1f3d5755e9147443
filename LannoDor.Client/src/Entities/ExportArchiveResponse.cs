/*
 * The file name and URL of an exported archive.
 */
namespace LannoDor.Client.Entities;

public class ExportArchiveResponse
{
    public string FileName { get; set; }

    public string Url { get; set; }
}
