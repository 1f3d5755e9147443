/*
 * Reads a single zip entry fully into memory and writes zip archives from lists of files; reading
 * returns null on any failure instead of throwing.
 */
using LannoDor.Client;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services.Entities;
using System.IO.Compression;

namespace LannoDor.Core.Helpers;

public static class ArchiveHelpers
{
    public static Stream? GetStreamEntryInZip(string urlPath)
    {
        try
        {
            // The path must split into exactly two parts, an existing archive file and an entry
            // name; any other shape yields null.
            var parts = urlPath.GetArchiveAndEntryName();
            if (parts.Length == 2 && File.Exists(parts[0]))
            {
                using var archive = ZipFile.Open(parts[0], ZipArchiveMode.Read);
                var file = archive.GetEntry(parts[1]);
                if (file != null)
                {
                    using var stream = file.Open();
                    // Copying into a MemoryStream lets the result outlive the archive and entry
                    // stream, which are both disposed on return.
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    return ms;
                }
            }
        }
        catch (Exception e)
        {
            e.LogException();
        }
        return null;
    }

    public static void BuildZipFile(string archiveFileName, ZipFileEntry[] entries)
    {
        // An existing archive is deleted and rebuilt rather than appended to.
        if (File.Exists(archiveFileName))
        {
            File.Delete(archiveFileName);
        }

        using var archive = ZipFile.Open(archiveFileName, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            _ = archive.CreateEntryFromFile(entry.SourceFileName, entry.EntryName, CompressionLevel.Fastest);
        }
    }
}
