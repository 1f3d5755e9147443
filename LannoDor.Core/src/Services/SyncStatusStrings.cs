/*
 * Holds a sync message and its short form, which falls back to the full text.
 */
namespace LannoDor.Core.Services;

public class SyncStatusStrings
{
    public string SyncText { get; }
    public string ShortSyncText { get; }

    public SyncStatusStrings(string text, string shortText = null)
    {
        SyncText = text;
        ShortSyncText = shortText ?? text;
    }
}
