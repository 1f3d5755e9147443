/*
 * Bundles an issue export request with an optional target folder id and document id.
 */
using LannoDor.Client.Entities.IssueTracking.Requests;

namespace LannoDor.Core.ViewModels.IssueTracking.Models;

public class IssuesExportModel
{
    public Guid? FolderId { get; set; }

    public Guid? DocumentId { get; set; }

    public IssueExportRequest ExportRequest { get; set; }
}
