/*
 * Presentation hint to share a message made of subject, body, URL and file name. It also carries
 * the originating view and an optional completion callback.
 */
using MvvmCross.ViewModels;
using System;

namespace LannoDor.Core.PresentationHints;

public class ShowShareMessagePopoverViewModelHint : MvxPresentationHint
{
    public string FileName { get; }

    public object OriginatingView { get; }

    public string Subject { get; }

    public string Message { get; }

    public string Url { get; }

    /// <summary>
    /// Optional callback invoked after the share operation completes (success or failure).
    /// </summary>
    public Action CompletionHandler { get; }

    /// <summary>
    /// Values are stored as given without checks, so any of them may be null. Only
    /// completionHandler has a default, which is null.
    /// </summary>
    public ShowShareMessagePopoverViewModelHint(object originatingView, string subject, string message, string url, string fileName, Action completionHandler = null) : base()
    {
        OriginatingView = originatingView;
        Subject = subject;
        Message = message;
        Url = url;
        FileName = fileName;
        CompletionHandler = completionHandler;
    }
}
