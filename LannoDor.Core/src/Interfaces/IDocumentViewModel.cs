/*
 * Declares what a document item shows to views: ids, creation time, the wrapped Document entity,
 * display strings, several flags, one command and two refresh hooks. Only ProjectDocumentId and
 * IsReadOnly can be set through this interface.
 */
using LannoDor.Client.Entities;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.Interfaces
{
    public interface IDocumentViewModel
    {
        Guid Id { get; }
        Guid ProjectDocumentId { get; set; }
        DateTimeOffset CreatedOn { get; }

        Document Document { get; }

        string Title { get; }
        bool ShowRevision { get; }
        string FormattedRevision { get; }
        string IsCurrentFormatted { get; }
        string ThumbnailUrl { get; }
        bool HasIssues { get; }
        bool HasTakeoffs { get; }
        bool HasWorkflows { get; }
        bool IsWorkflowBadgeVisible { get; }
        bool IsDownloaded { get; }
        bool IsRestrictedAccess { get; }
        bool Selected { get; }
        bool HasEmptyStatus { get; }
        bool HasChanges { get; }
        bool IsReadOnly { get; set; }
        string Notes { get; }
        void RefreshLinkedDocument(Document linkedRevision);
        /// <summary>
        /// Takes a page number and a size and returns a URL string, unlike the parameterless
        /// ThumbnailUrl property.
        /// </summary>
        string GetThumbnailUrl(int page, int size);
        bool IsViewerSupported { get; }
        /// <summary>
        /// Returns a Task rather than void, so callers can await the refresh.
        /// </summary>
        Task RaiseAllPropertiesChanged();

        ICommand MoreInfoCommand { get; }
    }
}
