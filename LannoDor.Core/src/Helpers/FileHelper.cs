/*
 * Copies and moves files on disk. Failures come back as a bool and a log entry, and
 * GetUniqueFilename finds a free target name by adding " - Copy" until the name is unused.
 */
using LannoDor.Logging;
using System;
using System.IO;

namespace LannoDor.Core.Helpers;

public static class FileHelper
{
    public static void CopyFiles(string oldPath, string newPath)
    {
        if (!Directory.Exists(oldPath))
        {
            return;
        }

        // For Save As feature: Save a copy instead of overwriting the original file
        Directory.CreateDirectory(newPath);
        // Only files at the top level are copied, not subfolders. File.Copy throws if a file of
        // that name already exists in newPath.
        foreach (var file in Directory.GetFiles(oldPath))
        {
            string newFilename = Path.GetFileName(file);
            string dest = Path.Combine(newPath, newFilename);
            File.Copy(file, dest);
        }
    }

    public static bool TryMove(string source, string target, bool overwrite, ILogger logger)
    {
        try
        {
            if (!File.Exists(source))
            {
                logger.Error("Error during file move {0} : {1}. File does not exist!", source, target);
                return false;
            }

            // If the target exists and overwrite is false, the method returns false without
            // logging.
            if (File.Exists(target))
            {
                if (overwrite)
                {
                    File.Delete(target);
                }
                else
                {
                    return false;
                }
            }

            File.Move(source, target);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error("Error during file move {0} : {1} : {2}", source, target, ex.Message);
            return false;
        }
    }

    public static string GetUniqueFilename(string targetPath)
    {
        string extension = Path.GetExtension(targetPath); // includes dot
        while (File.Exists(targetPath))
        {
            // The suffix goes before the extension and is added again on each clash: "a.txt"
            // becomes "a - Copy.txt", then "a - Copy - Copy.txt". A name with no extension gets
            // the suffix at the end.
            targetPath = targetPath.Insert(targetPath.Length - extension.Length, " - Copy");
        }

        return targetPath;
    }
}
