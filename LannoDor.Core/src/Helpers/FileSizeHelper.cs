/*
 * Formats byte counts as localized size text, picking the largest 1024-based unit that keeps the
 * number at or above one.
 */
using MvvmCross;
using MvvmCross.Localization;
using System;

namespace LannoDor.Core.Helpers;

public static class FileSizeHelper
{
    /// <summary>
    /// This is resolved once, when the class is first used, so the language binder must already be
    /// registered by then.
    /// </summary>
    private static readonly IMvxLanguageBinder _textSource = Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
    public static string CalculatingText { get => _textSource.GetText("calculating"); }
    private static readonly string[] SizeSuffixes = ["bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"];
   
    public static string SizeSuffixFromBytes(long valueInBytes)
    {
        if (valueInBytes < 0)
        {
            return "-" + SizeSuffixFromBytes(-valueInBytes);
        }
        if (valueInBytes == 0)
        {
            return "0.0 bytes";
        }

        // mag is floor(log base 1024). For example, 1536 gives mag 1 and 1536/1024 = 1.5, so the
        // text is "1.5 KB". Zero is handled above because Log(0) has no finite result.
        int mag = (int)Math.Log(valueInBytes, 1024);
        decimal adjustedSize = (decimal)valueInBytes / (1L << (mag * 10));
        string suffixText = _textSource.GetText(SizeSuffixes[mag]);

        return $"{adjustedSize:n1} {suffixText}";
    }

    public static string SizeSuffixFromKb(long valueInKilobytes)
    {
        return SizeSuffixFromBytes(valueInKilobytes * 1024);
    }
}
