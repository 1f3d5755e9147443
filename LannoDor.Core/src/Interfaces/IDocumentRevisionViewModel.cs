/*
 * MvvmCross view model contract for a document revision view. LoadDocument opens a page, 1 by
 * default, with optional behaviour flags, and a property toggles the revision list.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace LannoDor.Core.Interfaces
{
    public interface IDocumentRevisionViewModel : IMvxViewModel
    {
        Task LoadDocument(Guid documentId, int page = 1, bool resetImageUrl = false, bool shouldResetZoomScale = false, bool isFirstLaunch = false, bool skipUpdateSurroundings = false);
        bool IsRevisionsShown { get; set; }
    }
}
