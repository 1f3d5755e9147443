/*
 * Presentation hint to share a file. It carries the file's path, name and type, the originating
 * view, and an optional completion callback.
 */
using MvvmCross.ViewModels;
using LannoDor.Core.Services.Entities;
using System;

namespace LannoDor.Core.PresentationHints;

public class ShowShareFilePopoverViewModelHint : MvxPresentationHint
{
    public string FilePath { get; }

    public string FileName { get; }

    public FileType FileType { get; }

    public object OriginatingView { get; }

    /// <summary>
    /// Optional callback invoked after the share operation completes (success or failure).
    /// </summary>
    public Action CompletionHandler { get; }

    /// <summary>
    /// completionHandler defaults to null, so callers must check CompletionHandler before invoking
    /// it.
    /// </summary>
    public ShowShareFilePopoverViewModelHint(object originatingView, string filePath, string fileName, FileType fileType, Action completionHandler = null) : base()
    {
        OriginatingView = originatingView;
        FilePath = filePath;
        FileName = fileName;
        FileType = fileType;
        CompletionHandler = completionHandler;
    }
}
