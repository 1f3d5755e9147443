/*
 * Builds a zip entry name from the photo's UTC time and the tail of its id.
 */
using LannoDor.Core.ViewModels.Viewer.Popovers;

namespace LannoDor.Core.Extensions;

public static class SelectablePhotoViewModelExtensions
{ 
    const int IdTruncateFromIndex = 27;
    
    public static string ToZipFileEntryName(this SelectablePhotoViewModel photo)
    {
        string photoTakenAt = photo.TakenOn.UtcDateTime.ToString("o").Replace(':', '-');
        // "N" gives 32 hex digits, so taking the substring from index 27 keeps the last five.
        string photoIdShortened = photo.Id.ToString("N").Substring(IdTruncateFromIndex);
        
        return $"{photoTakenAt}_{photoIdShortened}.jpg";
    }
}
