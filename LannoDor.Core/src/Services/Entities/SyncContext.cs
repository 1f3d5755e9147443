namespace LannoDor.Core.Services.Entities;

using System;

/// <summary>
/// The context for the freemium sync when an online sync has happened. For this, we need when was the last online
/// sync. This way, when freemium sync is triggered, we can download only the documents modified after this date.
/// </summary>
public class SyncContext
{
    /// <summary>
    /// Indicates whether a sync with the API is in progress.
    /// </summary>
    public bool IsInProgress { get; set; }

    /// <summary>
    /// Last sync timestamp with the API.
    /// </summary>
    public DateTime LastSync { get; set; }
}
