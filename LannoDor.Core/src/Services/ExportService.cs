/*
 * Builds CSV text for count groups, measure groups, document and folder lists, and layers, using
 * localized labels from the language binder. It also forwards PDF export requests to the document
 * service client, but only while the device is online. Each CSV method builds its rows in a
 * StringBuilder. Most values pass through ParseCsvField, which quotes a value when needed and
 * doubles any quotes inside it. GetBytesWithPreamble turns a finished CSV string into bytes for
 * saving. The document list export is asynchronous because it loads item paths and fetches each
 * document's tags before writing rows.
 */
using System.Collections.Immutable;
using System.Text;
using MvvmCross;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Search;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Services;

/// <summary>
/// Holds only readonly dependencies set in the constructor, so separate export calls share no
/// mutable state.
/// </summary>
public class ExportService : IExportService
{
    /// <summary>
    /// Only AppendCsvField uses this separator; the other row builders write literal commas in
    /// interpolated strings.
    /// </summary>
    private const char CsvFieldSeparator = ',';
    private readonly IDocumentServiceClient _documentServiceClient;
    private readonly IMvxLanguageBinder _mvxLanguageBinder;
    private readonly IConnectivityService _connectivityService;
    /// <summary>
    /// Used only by the document list export, to fetch each document's tags.
    /// </summary>
    private readonly DocumentService _documentService;
    private readonly ISheetTextService _sheetTextService;

    public ExportService(IDocumentServiceClient documentServiceClient, IMvxLanguageBinder mvxLanguageBinder,
                         IConnectivityService connectivityService, DocumentService documentService, ISheetTextService sheetTextService)
    {
        _documentServiceClient = documentServiceClient;
        _mvxLanguageBinder = mvxLanguageBinder;
        _connectivityService = connectivityService;
        _documentService = documentService;
        _sheetTextService = sheetTextService;
    }

    /// <summary>
    /// Returns null without any network call when offline. Otherwise it first awaits saving all
    /// measures and only then sends the export request. The result is the response payload, which
    /// can itself be null.
    /// </summary>
    public async Task<ExportPdf?> ExportDocument(Guid documentId, int? page, IList<Guid> layerIds, IList<Guid> issueAnnotationIds, string? mimeType = null, IList<Guid>? workflowPinIds = null)
    {
        if (!_connectivityService.IsConnected)
        {
            return null;
        }

        // The annotation service is resolved from the MvvmCross container at call time. The
        // null-forgiving operator means the IoC provider must already be set up, or this line
        // throws.
        await Mvx.IoCProvider!.Resolve<IAnnotationService>().SaveAllMeasures();

        var response = await _documentServiceClient.ExportDocument(documentId, page, layerIds, issueAnnotationIds, mimeType, workflowPinIds);

        return response.Payload;
    }

    /// <summary>
    /// Has the same offline short-circuit as ExportDocument, but fetches an export that already
    /// exists by id and does not save measures first.
    /// </summary>
    public async Task<ExportPdf?> GetExportPdf(Guid documentId, Guid exportId)
    {
        if (!_connectivityService.IsConnected) 
        {
            return null;
        }
        
        var response = await _documentServiceClient.GetExportPdf(documentId, exportId);

        return response.Payload;
    }

    #region LayersAndCount CSV
    /// <summary>
    /// Writes two columns, group name and count. The header joins the two localized labels as they
    /// are. Each group name is always quoted, with inner quotes doubled. For example, Doors "A"
    /// with count 3 becomes "Doors ""A""",3, and a null name gives "",3.
    /// </summary>
    public string ExportCountToCsv(IList<CountItemViewModel> countGroups)
    {
        var csvContent = new StringBuilder();

        csvContent.AppendLine($"{_mvxLanguageBinder.GetText("count_export_groupname")},{_mvxLanguageBinder.GetText("count_export_count")}");

        foreach (var csvCountContent in countGroups)
        {
            csvContent.AppendLine($"\"{csvCountContent.AnnotationGroup.GroupName?.Replace("\"", "\"\"")}\",{csvCountContent.Count}");
        }

        return csvContent.ToString();
    }
    #endregion

    #region Download All MeasureGroups
    /// <summary>
    /// After the header, each group writes its stroke rows and a totals row per measure, then a
    /// totals row for the group itself.
    /// </summary>
    public string ExportMeasureGroupsToCsv(IList<MeasureGroupItemViewModel> measureGroupItems)
    {
        var csvContent = new StringBuilder();

        csvContent.AppendLine(GetMeasureGroupsHeader());

        foreach (var measureGroupItem in measureGroupItems)
        {
            AddMeasureGroup(csvContent, measureGroupItem.MeasureGroup, measureGroupItem.Measures.ToArray());
        }

        return csvContent.ToString();
    }

    /// <summary>
    /// Result length is the content's byte count plus the three bytes of the UTF-8 preamble.
    /// </summary>
    public byte[] GetBytesWithPreamble(string content)
    {
        // If this is not UTF-8 with '\uFEFF' byte order mask, the app will not display special chars in Microsoft EXCEL!!!
        var bytes = Encoding.UTF8.GetBytes(content);

        return Encoding.UTF8.GetPreamble()
                       .Concat(bytes)
                       .ToArray();
    }

    /// <summary>
    /// Defines the column order that GetMeasureStroke, AddMeasure and AddMeasureGroup rely on. A
    /// column added or moved here must be matched at the same position in those row strings.
    /// </summary>
    private string GetMeasureGroupsHeader()
    {
        var groupHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_groupname"));
        var measureHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_measurename"));
        var scaleHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_scale"));
        var segmentHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_segmentname"));
        var lengthHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_segmentlength"));
        var perimeterHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_perimeter"));
        var areaHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_area"));
        var surfaceHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_surface"));
        var surfaceAndFloorHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_surfaceandfloor"));
        var surfaceTotalHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_surfacetotal"));
        var volumeHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_volume"));
        var heightHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_height"));
        var addsubtractHeader = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_excludemeasure"));

        return $"{groupHeader},{measureHeader},{scaleHeader},{segmentHeader},{lengthHeader},{perimeterHeader},{areaHeader},{surfaceHeader},{surfaceAndFloorHeader},{surfaceTotalHeader},{volumeHeader},{heightHeader},{addsubtractHeader}";
    }

    /// <summary>
    /// Measures are numbered from 1 within each group, so numbering restarts for every group. The
    /// group totals row puts its label in the measure-name column and leaves scale, segment and
    /// length empty.
    /// </summary>
    private void AddMeasureGroup(StringBuilder csvContent, MeasureGroupViewModel measureGroup, MeasureViewModel[] measures)
    {
        var group = ParseCsvField(measureGroup.Name);
        var measureIndex = 1;

        foreach (var measure in measures)
        {
            AddMeasure(csvContent, group, measure, measureIndex++);
        }

        var totalLabel = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_mg_totals"));
        // A group value is written only when its Has flag is set; otherwise the column stays empty
        // but keeps its position.
        var perimeter = measureGroup.HasPerimeter ? ParseCsvField(measureGroup.Perimeter) : string.Empty;
        var area = measureGroup.HasArea ? ParseCsvField(measureGroup.Area) : string.Empty;
        var surface = measureGroup.HasSurface ? ParseCsvField(measureGroup.Surface) : string.Empty;
        var surfaceAndFloor = measureGroup.HasSurfaceAndFloor ? ParseCsvField(measureGroup.SurfaceAndFloor) : string.Empty;
        var surfaceTotal = measureGroup.HasSurfaceTotal ? ParseCsvField(measureGroup.SurfaceTotal) : string.Empty;
        var volume = measureGroup.HasVolume ? ParseCsvField(measureGroup.Volume) : string.Empty;

        csvContent.AppendLine($"{group},{totalLabel},,,,{perimeter},{area},{surface},{surfaceAndFloor},{surfaceTotal},{volume},");
    }

    /// <summary>
    /// Writes every stroke row of the measure first, then a totals row. In the totals row the label
    /// sits in the segment-name column and the length column is empty.
    /// </summary>
    private void AddMeasure(StringBuilder csvContent, string group, MeasureViewModel measure, int measureIndex)
    {
        // The name is the localized label, a space and "#index". For example, label Measure with
        // index 2 gives Measure #2. Because of the space, ParseCsvField always wraps this value in
        // quotes.
        var measureName = ParseCsvField($"{_mvxLanguageBinder.GetText("measuregroup_measure")} #{measureIndex}");
        var scale = ParseCsvField(measure.ScaleDescription);

        foreach (var stroke in measure.Strokes)
        {
            csvContent.AppendLine(GetMeasureStroke(group, measureName, scale, stroke));
        }

        var totalLabel = ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_m_totals"));
        var perimeter = measure.HasPerimeter ? ParseCsvField(measure.Perimeter) : string.Empty;
        var area = measure.HasArea ? ParseCsvField(measure.Area) : string.Empty;
        var surface = measure.HasSurface ? ParseCsvField(measure.Surface) : string.Empty;
        var surfaceAndFloor = measure.HasSurfaceAndFloor ? ParseCsvField(measure.SurfaceAndFloor) : string.Empty;
        var surfaceTotal = measure.HasSurfaceTotal ? ParseCsvField(measure.SurfaceTotal) : string.Empty;
        var volume = measure.HasVolume ? ParseCsvField(measure.Volume) : string.Empty;
        var height = measure.HasHeight ? ParseCsvField(measure.Height) : string.Empty;
        // The last column always holds a label: the localized subtracted label when ExcludeMeasure
        // is true, otherwise the added label.
        var excludemeasure = measure.ExcludeMeasure ? ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_substractedmeasure")) : ParseCsvField(_mvxLanguageBinder.GetText("measuregroup_export_addedmeasure"));

        csvContent.AppendLine($"{group},{measureName},{scale},{totalLabel},,{perimeter},{area},{surface},{surfaceAndFloor},{surfaceTotal},{volume},{height},{excludemeasure}");
    }

    /// <summary>
    /// A stroke row fills only the group, measure, scale, stroke letter and effective length
    /// columns; the remaining columns are written as empty fields.
    /// </summary>
    private string GetMeasureStroke(string group, string measure, string scale, MeasureStrokeViewModel stroke)
    {
        var name = ParseCsvField(stroke.Letter);
        var length = ParseCsvField(stroke.EffectiveLengthText);

        return $"{group},{measure},{scale},{name},{length},,,,,,,";
    }
    #endregion

    #region Download Document Lists
    /// <summary>
    /// Materializes the items once, then writes every folder before any document. Folders sort by
    /// path, then by sortable name. Documents sort by path, then by the project's document order
    /// patterns applied to the name. Tags are awaited one document at a time while rows are
    /// written.
    /// </summary>
    public async Task<string> ExportDocumentsListToCSV(Project project, IEnumerable<SelectableDownloadableItemViewModel> items)
    {
        var itemsList = items.ToList();
        
        // Paths must be loaded before the sorted sequences read Path, which happens when the
        // foreach loops below run.
        await itemsList.DoAsync(i => i.LoadPathIfRequired());

        var folders = itemsList.OfType<FolderItemViewModel>().OrderBy(f => f.Path).ThenBy(f => f.GetName().AsSortableBusinessName());

        var documents = itemsList.OfType<DocumentItemViewModel>().OrderBy(f => f.Path).ThenByPatternsAndName(d => d.Document.Name, project.DocumentOrderPatterns);

        var sb = new StringBuilder();

        AppendHeaderColumnsToCsv(sb, items);

        foreach (var folder in folders)
        {
            ExportFolderInfoToCsv(sb, folder, project);
        }

        foreach (var document in documents)
        {
            // A null tag list is accepted further down and produces an empty tags field.
            var documentTags = await _documentService.GetDocumentTags(document.GetId());
            ExportDocumentInfoToCsv(sb, document, documentTags, project);
        }

        return sb.ToString();
    }

    private void AppendHeaderColumnsToCsv(StringBuilder sb, IEnumerable<SelectableDownloadableItemViewModel> items)
    {
        var headerColumns = new List<string>
        {
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_project"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_folder"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_document"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_revision"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_version"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_issue_date"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_title"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_description"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_tags"),
            _mvxLanguageBinder.GetText("multiselection_export_list_csv_header_hasmarkups")
        };

        // The keywords column is added when at least one item has a non-whitespace SearchContext.
        // AppendKeywordsCsvField applies the same test to each document row.
        if (items.Any(i => !string.IsNullOrWhiteSpace(i.SearchContext)))
        {
            headerColumns.Add(_mvxLanguageBinder.GetText("multiselection_export_list_csv_header_keywords"));
        }

        // Header labels are joined with a comma and a space and are not passed through
        // ParseCsvField.
        var header = string.Join(", ", headerColumns);

        // The header line ends with a newline. Each data row begins with its first field's
        // isNewLine flag instead of ending with a newline.
        AppendCsvLine(sb, header);
    }

    /// <summary>
    /// Field order matches the header columns. The project name starts the new line, so later
    /// fields are joined with the separator. The tags are joined with commas, so ParseCsvField
    /// quotes them as one field: tags A and B give "A,B". HasAnnotations is written as True or
    /// False.
    /// </summary>
    private void ExportDocumentInfoToCsv(StringBuilder sb, DocumentItemViewModel document, List<Tag>? tags, Project project)
    {
        AppendCsvField(sb, project.Name, true);
        AppendCsvField(sb, document.Path);
        AppendCsvField(sb, document.GetName());
        AppendCsvField(sb, document.Document.RevisionName);
        AppendCsvField(sb, document.Document.VersionName);
        AppendCsvField(sb, document.Document.VersionDate.ToString("yyyy-MM-dd"));
        AppendCsvField(sb, document.Document.Title);
        AppendCsvField(sb, document.Document.Description);
        AppendCsvField(sb, string.Join(",", tags?.Select(t => t.Name) ?? new string[0]));
        AppendCsvField(sb, $"{document.HasAnnotations}");
        AppendKeywordsCsvField(sb, document);
    }

    /// <summary>
    /// Documents without search context get no keywords field at all, so their row ends after the
    /// markups column.
    /// </summary>
    private void AppendKeywordsCsvField(StringBuilder sb, DocumentItemViewModel document)
    {
        if (!string.IsNullOrWhiteSpace(document.SearchContext))
        {
            AppendCsvField(sb, string.Join(", ", GetKeywordsInDocument(document)));
        }
    }

    /// <summary>
    /// Starts with the distinct keywords from content search hits. It then adds each distinct
    /// keyword parsed from SearchContext that is not already present and matches the document's
    /// searchable text. The Contains check prevents duplicates. Content hits stay first, followed
    /// by the extra matches in pattern order.
    /// </summary>
    private string[] GetKeywordsInDocument(DocumentItemViewModel document)
    {
        var matchedKeywords = document.ContentSearchResults.Safe().Select(c => c.Keyword).Distinct().ToList();

        // The null-forgiving operator relies on AppendKeywordsCsvField having already checked that
        // SearchContext is not blank.
        var keywordsInDocument = new SearchPatterns(document.SearchContext!).SelectMany(kw => kw.Keywords).Distinct().ToList();

        // Keywords in document but not matched
        foreach (var keyword in keywordsInDocument)
        {
            if (!matchedKeywords.Contains(keyword) && IsKeywordMatched(keyword, document.Document.SearchableText))
            {
                matchedKeywords.Add(keyword);
            }
        }

        var keywords = matchedKeywords.ToArray();

        return keywords;
    }

    /// <summary>
    /// Parses the single keyword into patterns and returns true when any pattern matches any
    /// searchable text entry. An empty text array gives false.
    /// </summary>
    private bool IsKeywordMatched(string keyword, string[] searchableText)
    {
        var keywordPatterns = new SearchPatterns(keyword);

        return keywordPatterns.Any(pattern => searchableText.Any(text => pattern.IsMatch(text)));
    }

    /// <summary>
    /// A folder row fills only the project and folder columns, with the folder column built from
    /// the path followed by the name.
    /// </summary>
    private void ExportFolderInfoToCsv(StringBuilder sb, FolderItemViewModel folder, Project project)
    {
        AppendCsvField(sb, project.Name, true);
        AppendCsvField(sb, folder.Path + folder.GetName());
    }

    private void AppendCsvLine(StringBuilder stringBuilder, string field)
    {
        stringBuilder.AppendLine(field);
    }

    /// <summary>
    /// With isNewLine, the builder starts a new line and writes no separator before the field.
    /// Otherwise a comma is added unless the builder is still empty. A null or empty field writes
    /// only the separator, so the following columns keep their positions. For example, fields "",
    /// then "x" after a line start give ",x".
    /// </summary>
    private void AppendCsvField(StringBuilder sb, string field, bool isNewLine = false)
    {
        if (isNewLine)
            sb.AppendLine();
        else if (sb.Length > 0)
            sb.Append(CsvFieldSeparator);

        if (!string.IsNullOrEmpty(field))
            sb.Append(ParseCsvField(field));
    }
    #endregion

    #region Layers CSV
    /// <summary>
    /// Smart path layers are skipped. For every other manageable layer, only the child items that
    /// are LayerViewModel instances are written.
    /// </summary>
    public string ExportLayersToCsv(List<User> projectUsers, IList<ManageableLayerViewModel> layers)
    {
        var csvContent = new StringBuilder();

        AppendCsvLine(csvContent, GetLayersHeader());

        foreach (var manageableLayer in layers)
        {
            if (!manageableLayer.IsSmartPathLayer)
            {
                AddLayer(csvContent, projectUsers, (manageableLayer.Layers.Safe().OfType<LayerViewModel>()).ToList());
            }
        }

        return csvContent.ToString();
    }

    private string GetLayersHeader()
    {
        var layerNameHeader = ParseCsvField(_mvxLanguageBinder.GetText("layer_export_layername"));
        var layerOwnerLastNameHeader = ParseCsvField(_mvxLanguageBinder.GetText("layer_export_layer_owner_lastname"));
        var layerOwnerFirstNameHeader = ParseCsvField(_mvxLanguageBinder.GetText("layer_export_layer_owner_firstname"));
        var layerOwnerEmailHeader = ParseCsvField(_mvxLanguageBinder.GetText("layer_export_layer_owner_email"));
        var layerShareTypeHeader = ParseCsvField(_mvxLanguageBinder.GetText("layer_export_layer_share_type"));
        var layerSharedWith = ParseCsvField(_mvxLanguageBinder.GetText("layer_export_layer_shared_with"));

        return $"{layerNameHeader},{layerOwnerLastNameHeader},{layerOwnerFirstNameHeader},{layerOwnerEmailHeader},{layerShareTypeHeader},{layerSharedWith}";
    }

    private void AddLayer(StringBuilder csvContent, List<User> projectUsers, List<LayerViewModel> layers)
    {
        foreach (var layer in layers)
        {
            var layerName = ParseCsvField(layer.Name);
            var layerOwnerLastName = ParseCsvField(layer.OwnerLastName);
            var layerOwnerFirstName = ParseCsvField(layer.OwnerFirstName);
            var layerOwnerEmail = ParseCsvField(layer.OwnerEmail);
            var layerShareType = ParseCsvField(GetShareType(layer));
            var layerSharedWith = string.Empty;
            
            // A layer with no users gives a single row with an empty shared-with column.
            if (layer.Layer.Users.Count == 0)
            {
                AppendCsvLine(csvContent, $"{layerName},{layerOwnerLastName},{layerOwnerFirstName},{layerOwnerEmail},{layerShareType},{layerSharedWith}");
            }
            else
            {
                // When users are present, the share type becomes the group label whatever the
                // Permission is. This value and the user names are written without ParseCsvField.
                // The layer gets one row per user.
                layerShareType = _mvxLanguageBinder.GetText("layer_export_group");
                foreach (var user in layer.Layer.Users)
                {
                    var projectUser = projectUsers.FirstOrDefault(it => it.UserId == user.UserId);
                    // A user id with no matching project user is written with the localized
                    // not-available label instead of a name.
                    layerSharedWith = projectUser?.FullName ?? _mvxLanguageBinder.GetText("user_notavailable");
                    AppendCsvLine(csvContent, $"{layerName},{layerOwnerLastName},{layerOwnerFirstName},{layerOwnerEmail},{layerShareType},{layerSharedWith}");
                }
            }
        }
    }

    /// <summary>
    /// A permission value not listed here maps to an empty string, which leaves the share type
    /// column empty.
    /// </summary>
    private string GetShareType(LayerViewModel layer)
    {
        switch (layer.Permission)
        {
            case LayerPermission.Public:
                return _mvxLanguageBinder.GetText("layer_export_public");
            case LayerPermission.Public_Read_Write:
                return _mvxLanguageBinder.GetText("layer_export_public_write");
            case LayerPermission.Shared:
                return _mvxLanguageBinder.GetText("layer_export_group");
            case LayerPermission.Private:
                return _mvxLanguageBinder.GetText("layer_export_private");
            default:
                return string.Empty;
        }
    }
    #endregion

    /// <summary>
    /// The unit is formatted with ToString, then quoted by the string overload if needed.
    /// </summary>
    private string ParseCsvField(Unit unit)
    {
        return ParseCsvField(unit.ToString());
    }

    /// <summary>
    /// Null or empty input gives an empty field. A value containing a space, quote, comma,
    /// semicolon or line feed is wrapped in quotes, with inner quotes doubled. For example, 12,5 m
    /// becomes "12,5 m" and a"b becomes "a""b". Any other value is returned unchanged.
    /// </summary>
    private string ParseCsvField(string? field)
    {
        if (string.IsNullOrEmpty(field))
            return string.Empty;

        if (field.Contains(" ") || field.Contains("\"") || field.Contains(",") || field.Contains(";") || field.Contains("\n"))
            return "\"" + field.Replace("\"", "\"\"") + "\"";

        return field;
    }
}
