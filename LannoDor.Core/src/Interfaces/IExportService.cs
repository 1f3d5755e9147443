/*
 * Declares exports. Two asynchronous calls produce or fetch an ExportPdf for a document.
 * Synchronous converters turn count, measure-group and layer view models into CSV strings. A
 * document-list CSV for a project is built asynchronously.
 */
using LannoDor.Client.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using ExportPdf = LannoDor.Client.Entities.ExportPdf;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Interfaces
{
    public interface IExportService
    {
        /// <summary>
        /// page is nullable, while mimeType and workflowPinIds default to null, so callers may
        /// leave them out.
        /// </summary>
        Task<ExportPdf> ExportDocument(Guid documentId, int? page, IList<Guid> layerIds, IList<Guid> issueAnnotationIds, string mimeType = null, IList<Guid> workflowPinIds = null);
        Task<ExportPdf> GetExportPdf(Guid documentId, Guid exportId);
        string ExportCountToCsv(IList<CountItemViewModel> countGroups);
        string ExportMeasureGroupsToCsv(IList<MeasureGroupItemViewModel> measureGroupItems);
        /// <summary>
        /// Converts string content, such as the CSV output declared here, into a byte array.
        /// </summary>
        byte[] GetBytesWithPreamble(string content);
        Task<string> ExportDocumentsListToCSV(Project project, IEnumerable<SelectableDownloadableItemViewModel> items);
        string ExportLayersToCsv(List<User> projectUsers, IList<ManageableLayerViewModel> layers);
    }
}
