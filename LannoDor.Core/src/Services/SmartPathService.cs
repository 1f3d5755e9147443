/*
 * Reads and writes SmartPath takeoff data in the signed-in user's local database and assembles it
 * for display. Writes to snapshots and permissions set IsDirty and push a flag on
 * _shouldSyncUpOnSaveSubject, which the sync code of this class turns into an upload.
 * GetTakeoffSnapshotsForDocument loads a document's snapshot rows, geometries, annotations,
 * permissions and labels in batched queries. It then attaches each document row's geometries and
 * annotations to its snapshot, copying the document's size and resolution onto them. The remaining
 * readers return per-project templates, labels and tags, told apart by LabelGroupType.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Helpers.Geometries;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Takeoffs;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using System.Diagnostics;
using Mx = MvvmCross.Mvx;
using CS = LannoDor.Client.Entities.SmartPath;

namespace LannoDor.Core.Services
{
    public partial class SmartPathService : ISmartPathService
    {
        private readonly Client.Interfaces.ISmartPathClient _smartPathClient;
        private readonly IAccountService _accountService;
        private readonly IDatabaseService _databaseService;
        private readonly IConnectivityService _connectivityService;
        private readonly IFeatureService _featureService;
        private readonly ILogger _logger;
        /// <summary>
        /// Carries one value per save: true when the save used the service's own database
        /// connection, which makes the subscription started in InitSync begin an upload.
        /// </summary>
        private readonly System.Reactive.Subjects.ISubject<bool> _shouldSyncUpOnSaveSubject = new System.Reactive.Subjects.Subject<bool>();

        private Task _currentSyncDown;
        /// <summary>
        /// The upload in progress, or the last one run; SyncUp reuses it while it is still running
        /// so concurrent requests share one upload.
        /// </summary>
        private Task? _currentSyncUp;

        /// <summary>
        /// Values of SmartPathLabel.LabelGroupType: 0 marks a label, and GetSmartPathGeometries
        /// treats every other value, 1 included, as a tag.
        /// </summary>
        public const int LabelGroupType = 0;
        public const int TagGroupType = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="SmartPathService"/> class.
        /// </summary>
        public SmartPathService(
            Client.Interfaces.ISmartPathClient smartPathClient,
            IAccountService accountService,
            IDatabaseService databaseService,
            IConnectivityService connectivityService,
            IFeatureService featureService,
            ILoggerFactory loggerFactory)
        {
            _smartPathClient = smartPathClient;
            _accountService = accountService;
            _databaseService = databaseService;
            _connectivityService = connectivityService;
            _featureService = featureService;
            // The logger is keyed by the ISmartPathService interface rather than by this class.
            _logger = loggerFactory.GetLogger<ISmartPathService>();
            // Runs last so the save subscription exists before any method here can push to the
            // subject, since a Subject drops values that arrive with no subscriber.
            InitSync();
        }

        public async Task<TakeoffSnapshot> GetTakeoffSnapshot(Guid projectId, Guid id)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<TakeoffSnapshot> repo = await db.GetRepository<TakeoffSnapshot>();
            // Soft-deleted snapshots are excluded, so a deleted snapshot's ID finds no match here.
            return await repo.Get(sn => sn.ProjectId == projectId && sn.Id == id && !sn.IsDeleted);
        }

        public async Task UpdateTakeoffSnapshot(TakeoffSnapshot takeoffSnapshot, IDatabaseConnection? database = null)
        {
            // IsDirty is set before saving so the stored row is flagged for upload.
            takeoffSnapshot.IsDirty = true;
            IDatabaseConnection db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<TakeoffSnapshot> repo = await db.GetRepository<TakeoffSnapshot>();
            await repo.InsertOrUpdate(takeoffSnapshot);
            // When the caller passed its own connection, false is pushed and no automatic upload
            // starts; any upload for that work is left to the caller.
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public async Task DeleteTakeoffSnapshot(TakeoffSnapshot takeoffSnapshot, IDatabaseConnection? database = null)
        {
            // Deletion is a soft delete: the row stays with IsDeleted and IsDirty set so the
            // deletion can be uploaded, and the snapshot readers that check IsDeleted skip it.
            takeoffSnapshot.IsDeleted = true;
            takeoffSnapshot.IsDirty = true;
            IDatabaseConnection db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<TakeoffSnapshot> repo = await db.GetRepository<TakeoffSnapshot>();
            await repo.InsertOrUpdate(takeoffSnapshot);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        /// <summary>
        /// Changes visibility for the listed snapshots locally only: IsDirty is not set and no sync
        /// signal is sent. IDs without a stored row produce nothing to update.
        /// </summary>
        public async Task UpdateSnapshotsVisibility(Guid[] takeoffSnapshotIds, bool isVisible)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<TakeoffSnapshot> repo = await db.GetRepository<TakeoffSnapshot>();
            var takeoffSnapshots = await repo.List(takeoffSnapshotIds, ids => (TakeoffSnapshot l) => ids.Contains(l.Id));
            foreach (TakeoffSnapshot takeoffSnapshot in takeoffSnapshots)
            {
                takeoffSnapshot.IsVisible = isVisible;
            }
            // All matched rows are written back in one UpdateAll call.
            await repo.UpdateAll(takeoffSnapshots);
        }

        public async Task<TakeoffSnapshotPermission[]> GetTakeoffSnapshotPermissions(Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<TakeoffSnapshotPermission> repo = await db.GetRepository<TakeoffSnapshotPermission>();
            // Soft-deleted permissions are excluded; the per-snapshot query below applies the same
            // rule and also matches TakeoffSnapshotId.
            TakeoffSnapshotPermission[] takeoffSnapshotPermissions = await repo.List(takeoffSnapshotPermission => takeoffSnapshotPermission.ProjectId == projectId && !takeoffSnapshotPermission.IsDeleted).ToArrayAsync();
            return takeoffSnapshotPermissions;
        }

        public async Task<TakeoffSnapshotPermission[]> GetTakeoffSnapshotPermissionsForSnapshot(Guid projectId, Guid snapshotId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<TakeoffSnapshotPermission> repo = await db.GetRepository<TakeoffSnapshotPermission>();
            return await repo.List(takeoffSnapshotPermission => takeoffSnapshotPermission.ProjectId == projectId &&
                                                                takeoffSnapshotPermission.TakeoffSnapshotId == snapshotId &&
                                                                !takeoffSnapshotPermission.IsDeleted).ToArrayAsync();
        }

        /// <summary>
        /// Creates a new permission with a fresh ID without looking up an existing one for the same
        /// user and snapshot, and stores takeoffId as TakeoffSnapshotId. IsDirty is set from the
        /// start so the new row is uploaded.
        /// </summary>
        public async Task CreateTakeoffSnapshotPermissions(Guid projectId, Guid takeoffId, Guid userId, Permission permission, IDatabaseConnection? database = null)
        {
            var takeoffSnapshotPermission = new TakeoffSnapshotPermission()
            {
                Id = Guid.NewGuid(),
                ProjectId = projectId,
                UserId = userId,
                Permission = permission,
                TakeoffSnapshotId = takeoffId,
                IsDirty = true
            };

            IDatabaseConnection db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);

            IRepository<TakeoffSnapshotPermission> repo = await db.GetRepository<TakeoffSnapshotPermission>();
            await repo.InsertOrUpdate(takeoffSnapshotPermission);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public async Task UpdateTakeoffSnapshotPermissions(TakeoffSnapshotPermission takeoffSnapshotPermission, IDatabaseConnection? database = null)
        {
            takeoffSnapshotPermission.IsDirty = true;
            IDatabaseConnection db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<TakeoffSnapshotPermission> repo = await db.GetRepository<TakeoffSnapshotPermission>();
            await repo.InsertOrUpdate(takeoffSnapshotPermission);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        /// <summary>
        /// Selects the geometries drawn on one document row, identified by its snapshot and
        /// viewport, and decorates them in place. Labels and tags are resolved through the prebuilt
        /// lookups, the document's size and resolution are copied on, and with SmartPath 2 enabled
        /// GeometryProperties is built. Because the objects in allGeometries are modified, a
        /// geometry matched by more than one document row keeps the values of the last row
        /// processed.
        /// </summary>
        private SmartPathGeometry[] GetSmartPathGeometries(
            SmartPathGeometry[] allGeometries,
            Dictionary<Guid, SmartPathGeometryLabelRelation[]> labelRelationsByGeometry,
            Dictionary<Guid, SmartPathLabel> labelsById,
            TakeoffSnapshotDocument document,
            bool isSmartPath2Enabled)
        {
            // A document row without a viewport matches no geometry, so it contributes nothing.
            if (!document.ViewportId.HasValue)
            {
                return [];
            }

            var geometries = allGeometries
                .Where(g => g.TakeoffSnapshotId == document.TakeoffSnapshotId && g.ViewportId == document.ViewportId.Value)
                .ToArray();

            foreach (SmartPathGeometry g in geometries)
            {
                // Geometries without any relation get an empty array, which leaves Labels and Tags
                // empty.
                var geometryLabelRelations = labelRelationsByGeometry.GetValueOrDefault(g.Id, []);

                var labels = new List<SmartPathLabel>();
                var tags = new List<SmartPathLabel>();

                foreach (SmartPathGeometryLabelRelation geometryLabel in geometryLabelRelations)
                {
                    // Relations whose label was not loaded, for example because that label is
                    // soft-deleted, are skipped, so a geometry shows only live labels.
                    if (labelsById.TryGetValue(geometryLabel.LabelId, out SmartPathLabel? label))
                    {
                        // Example: relations to labels with LabelGroupType 0 and 1 give one entry
                        // in labels and one in tags; any other group type is also counted as a
                        // tag.
                        if (label.LabelGroupType == LabelGroupType)
                        {
                            labels.Add(label);
                        }
                        else
                        {
                            tags.Add(label);
                        }
                    }
                }

                // Tags and Labels are replaced rather than appended, so repeated loads do not pile
                // up entries.
                g.Tags = tags.ToArray();
                g.Labels = labels.ToArray();
                g.DocumentHeight = document.Height;
                g.DocumentWidth = document.Width;
                g.DocumentXRes = document.XRes;
                g.DocumentYRes = document.YRes;

                // Converts the geometry in to smartpath 2 points if the smartpath 2 feature flag is on
                if (isSmartPath2Enabled)
                {
                    // A failure to build the properties is logged with the geometry's ID and
                    // drawing tool, and the geometry is still returned with GeometryProperties
                    // left as it was.
                    try
                    {
                        g.GeometryProperties = CreateGeometryProperties(g, tags, labels);
                    }
                    catch (Exception ex)
                    {
                        ex.LogException($"SmartPathService.GetSmartPathGeometries: failed for {g.Id} ({g.DrawingToolId})");
                    }
                }
            }

            return geometries;
        }

        /// <summary>
        /// Picks the property builder by annotation type. Polygon and Area share the polygon
        /// builder, Count1 and Count2 share the count builder, and any unlisted type gets an empty
        /// array instead of an exception.
        /// </summary>
        private GeometryProperty[] CreateGeometryProperties(SmartPathGeometry smartPathGeometry, List<SmartPathLabel> tags, List<SmartPathLabel> labels)
        {
            switch (smartPathGeometry.SmartPathAnnotationType)
            {
                case CS.SmartPathAnnotationType.Polygon:
                case CS.SmartPathAnnotationType.Area:
                {
                    return GeometryPropertiesHelper.CreatePolygonProperties(smartPathGeometry, tags, labels);
                }
                case CS.SmartPathAnnotationType.Polyline:
                {
                    return GeometryPropertiesHelper.CreatePolylineProperties(smartPathGeometry, tags, labels);
                }
                case CS.SmartPathAnnotationType.Count1:
                case CS.SmartPathAnnotationType.Count2:
                {
                    return GeometryPropertiesHelper.CreateCountProperties(smartPathGeometry, tags, labels);
                }
                case CS.SmartPathAnnotationType.LinearWithDrop:
                {
                    return GeometryPropertiesHelper.CreateLinearWithDropProperties(smartPathGeometry, tags, labels);
                }
                default:
                {
                    return [];
                }
            }
        }

        /// <summary>
        /// Same selection as for geometries, by snapshot and viewport, with the document's size and
        /// resolution copied onto each annotation in place; annotations carry no labels.
        /// </summary>
        private SmartPathAnnotation[] GetSmartPathAnnotations(
            SmartPathAnnotation[] allAnnotations,
            TakeoffSnapshotDocument document)
        {
            if (!document.ViewportId.HasValue)
            {
                return [];
            }

            var annotations = allAnnotations
                .Where(a => a.TakeoffSnapshotId == document.TakeoffSnapshotId && a.ViewportId == document.ViewportId.Value)
                .ToArray();

            foreach (SmartPathAnnotation annotation in annotations)
            {
                annotation.DocumentHeight = document.Height;
                annotation.DocumentWidth = document.Width;
                annotation.DocumentXRes = document.XRes;
                annotation.DocumentYRes = document.YRes;
            }

            return annotations;
        }

        /// <summary>
        /// Retrieves labels (or tags) with their associated relations for the given geometries.
        /// </summary>
        /// <param name="db">Database connection to use for queries.</param>
        /// <param name="projectId">Project ID that owns the geometries.</param>
        /// <param name="allGeometries">Array of geometries to load labels for.</param>
        /// <returns>Tuple containing the array of labels and array of geometry-label relations.</returns>
        private async Task<(SmartPathLabel[], SmartPathGeometryLabelRelation[])> GetLabelsWithRelations(
            IDatabaseConnection db,
            Guid projectId,
            SmartPathGeometry[] allGeometries)
        {
            // No geometries means there are no relations to look up, so both queries are skipped.
            if (allGeometries.Length == 0)
            {
                return ([], []);
            }

            // The ID set is captured by the query predicate, which keeps relations of this
            // project, of these geometries and not soft-deleted.
            HashSet<Guid> geometryIds = allGeometries.Select(g => g.Id).ToHashSet();

            IRepository<SmartPathGeometryLabelRelation> labelRelationRepo = await db.GetRepository<SmartPathGeometryLabelRelation>();
            SmartPathGeometryLabelRelation[] labelRelations = await labelRelationRepo
                .List(l => l.ProjectId == projectId &&
                          geometryIds.Contains(l.GeometryId) &&
                          !l.IsDeleted)
                .ToArrayAsync();

            // No relations means no labels are needed, so the label query is skipped.
            if (labelRelations.None())
            {
                return ([], []);
            }

            // Only labels that at least one relation refers to are loaded. Relations are returned
            // even when some of their labels are missing, and GetSmartPathGeometries skips those
            // when it resolves labels.
            HashSet<Guid> labelIds = labelRelations.Select(lr => lr.LabelId).Distinct().ToHashSet();

            IRepository<SmartPathLabel> labelRepo = await db.GetRepository<SmartPathLabel>();
            SmartPathLabel[] labels = await labelRepo
                .List(l => l.ProjectId == projectId &&
                          labelIds.Contains(l.Id) &&
                          !l.IsDeleted)
                .ToArrayAsync();

            return (labels, labelRelations);
        }

        /// <summary>
        /// Retrieves takeoff snapshots for a specific document including all related geometries, annotations, permissions, and labels.
        /// </summary>
        /// <param name="projectId">The unique identifier of the project.</param>
        /// <param name="documentId">The unique identifier of the document to load takeoff snapshots for.</param>
        /// <returns>Array of <see cref="TakeoffSnapshot"/> objects with populated geometries, annotations, permissions, labels, and tags. Returns empty array if no snapshots are found.</returns>
        public async Task<TakeoffSnapshot[]> GetTakeoffSnapshotsForDocument(Guid projectId, Guid documentId, CancellationToken cancellationToken = default)
        {
            // Loads everything once per call rather than once per snapshot, then builds the result
            // one document row at a time. Cancellation is checked between the batched queries, not
            // within them.
            try
            {
                _logger?.Debug($"Loading takeoff snapshots for project {projectId}, document {documentId}");

                IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
                IRepository<TakeoffSnapshot> repo = await db.GetRepository<TakeoffSnapshot>();
                IRepository<TakeoffSnapshotDocument> documentsRepo = await db.GetRepository<TakeoffSnapshotDocument>();
                IRepository<SmartPathGeometry> geometriesRepo = await db.GetRepository<SmartPathGeometry>();
                IRepository<SmartPathAnnotation> annotationsRepo = await db.GetRepository<SmartPathAnnotation>();
                IRepository<TakeoffSnapshotPermission> permissionsRepo = await db.GetRepository<TakeoffSnapshotPermission>();

                cancellationToken.ThrowIfCancellationRequested();

                // A null or empty result returns an empty array rather than throwing.
                List<TakeoffSnapshotDocument> documents = await documentsRepo.List(doc => doc.ProjectId == projectId && doc.DocumentId == documentId);

                if (documents is null || documents.None())
                {
                    _logger?.Debug($"No snapshot documents found for project {projectId}, document {documentId}");
                    return [];
                }

                List<TakeoffSnapshot> takeoffSnapshots = [];

                // Get all unique snapshot IDs and fetch them in a single query
                var snapshotIds = documents.Select(d => d.TakeoffSnapshotId).Distinct().ToHashSet();
                _logger?.Debug($"Found {snapshotIds.Count} unique snapshot IDs");

                cancellationToken.ThrowIfCancellationRequested();

                // Soft-deleted snapshots drop out here, and document rows pointing at them are
                // skipped later in the loop.
                TakeoffSnapshot[] snapshots = await repo.List(takeoffSnapshot => takeoffSnapshot.ProjectId == projectId &&
                    snapshotIds.Contains(takeoffSnapshot.Id) &&
                    !takeoffSnapshot.IsDeleted).ToArrayAsync();

                if (snapshots.None())
                {
                    _logger?.Debug($"No active snapshots found for {snapshotIds.Count} snapshot IDs");
                    return [];
                }

                _logger?.Debug($"Loaded {snapshots.Length} snapshots");

                cancellationToken.ThrowIfCancellationRequested();

                // Load all geometries and annotations for all snapshots at once
                SmartPathGeometry[] allGeometries = await geometriesRepo
                    .List(g => g.ProjectId == projectId && snapshotIds.Contains(g.TakeoffSnapshotId))
                    .ToArrayAsync();

                _logger?.Debug($"Loaded {allGeometries.Length} geometries for {snapshots.Length} snapshots");

                cancellationToken.ThrowIfCancellationRequested();

                SmartPathAnnotation[] allAnnotations = await annotationsRepo
                    .List(a => a.ProjectId == projectId && snapshotIds.Contains(a.TakeoffSnapshotId))
                    .ToArrayAsync();

                _logger?.Debug($"Loaded {allAnnotations.Length} annotations for {snapshots.Length} snapshots");

                cancellationToken.ThrowIfCancellationRequested();

                TakeoffSnapshotPermission[] allPermissions = await permissionsRepo
                    .List(p => p.ProjectId == projectId &&
                              snapshotIds.Contains(p.TakeoffSnapshotId) &&
                              !p.IsDeleted)
                    .ToArrayAsync();

                _logger?.Debug($"Loaded {allPermissions.Length} permissions for {snapshots.Length} snapshots");

                cancellationToken.ThrowIfCancellationRequested();

                // Load labels and relations for all geometries once
                (SmartPathLabel[] labels, SmartPathGeometryLabelRelation[] labelRelations) = await GetLabelsWithRelations(db, projectId, allGeometries);

                // Group relations by geometry ID for efficient lookup
                Dictionary<Guid, SmartPathGeometryLabelRelation[]> labelRelationsByGeometry = labelRelations
                    .GroupBy(r => r.GeometryId)
                    .ToDictionary(g => g.Key, g => g.ToArray());

                // Create dictionary for O(1) label lookup by ID
                Dictionary<Guid, SmartPathLabel> labelsById = labels.ToDictionary(l => l.Id);

                // The feature flag is read once and applies to every geometry in this call.
                bool isSmartPath2Enabled = await _featureService.IsFeatureEnabled(FeatureFlags.SmartPath2);

                foreach (TakeoffSnapshotDocument document in documents)
                {
                    // A linear search over the loaded snapshots for each document row; it yields
                    // null for rows whose snapshot was deleted or is not stored.
                    TakeoffSnapshot? snapshot = snapshots.FirstOrDefault(s => s.Id == document.TakeoffSnapshotId);

                    if (snapshot is null)
                    {
                        continue;
                    }

                    // The same snapshot object is reused for each document row. If two rows share
                    // a snapshot, the later row appends its Geometries and Annotations, and the
                    // snapshot is added to the result once.
                    bool isFirstDocument = !takeoffSnapshots.Contains(snapshot);
                    // Example: rows A and B both point to snapshot S, with viewports 1 and 2. Row
                    // A sets S.Geometries to the viewport 1 geometries and adds S to the result.
                    // Row B appends the viewport 2 geometries, so S appears once with both sets.
                    SmartPathGeometry[] documentGeometries = GetSmartPathGeometries(allGeometries, labelRelationsByGeometry, labelsById, document, isSmartPath2Enabled);
                    SmartPathAnnotation[] documentAnnotations = GetSmartPathAnnotations(allAnnotations, document);
                    snapshot.Geometries = isFirstDocument ? documentGeometries : snapshot.Geometries.Concat(documentGeometries).ToArray();
                    snapshot.Annotations = isFirstDocument ? documentAnnotations : snapshot.Annotations.Concat(documentAnnotations).ToArray();

                    // Filter permissions for this specific snapshot
                    snapshot.Permissions = allPermissions
                        .Where(p => p.TakeoffSnapshotId == snapshot.Id)
                        .ToArray();

                    if (isFirstDocument)
                    {
                        takeoffSnapshots.Add(snapshot);
                    }
                }

                _logger?.Debug($"Successfully loaded {takeoffSnapshots.Count} takeoff snapshots with {allGeometries.Length} geometries and {allAnnotations.Length} annotations");

                // The result follows the order of the document rows, placing each snapshot at its
                // first row.
                return takeoffSnapshots.ToArray();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at debug level and rethrown as is, so callers see
                // OperationCanceledException rather than the general failure path.
                _logger?.Debug($"Takeoff snapshot loading cancelled for project {projectId}, document {documentId}");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including a duplicate label ID in the ToDictionary call
                // above, is logged and rethrown.
                _logger?.Error($"Failed to load takeoff snapshots for project {projectId}, document {documentId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns one template per TakeoffTemplateId used by geometries in this project.
        /// Geometries are inner-joined to their snapshots, so a geometry whose snapshot row is not
        /// stored is dropped, and neither side is filtered by IsDeleted.
        /// </summary>
        public async Task<TakeoffTemplate[]> GetProjectTakeoffTemplates(Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<SmartPathGeometry> repo = await db.GetRepository<SmartPathGeometry>();
            IRepository<TakeoffSnapshot> sp = await db.GetRepository<TakeoffSnapshot>();
            var geos = await repo.List(g => g.ProjectId == projectId);
            var sps = await sp.List(g => g.ProjectId == projectId);
            // Within a template's group, the pair with the newest snapshot CreatedOn wins, and its
            // geometry supplies the name, symbol and colours. Example: template T has a geometry
            // in an older snapshot S1 with red fill and one in a newer S2 with blue fill, so the
            // result holds one T with blue fill. Distinct then relies on TakeoffTemplate's
            // equality.
            var geosAndSnapshots =
                geos.Join(
                    sps,
                    geo => geo.TakeoffSnapshotId,
                    snapshot => snapshot.Id,
                    (geometry, snapshot) => (geometry, snapshot))
                .GroupBy(t => t.geometry.TakeoffTemplateId)
                .Select(g =>
                    g.OrderByDescending(t => t.snapshot.CreatedOn)
                    .Select(t => (t.snapshot, new TakeoffTemplate(t.geometry.TakeoffTemplateId, t.geometry.TakeoffTemplateName, t.geometry.SymbolTypeUnicode, t.geometry.LineColor, t.geometry.FillColor)))
                    .First())
                .Select(g => g.Item2)
                .Distinct()
                .ToArray();
            return geosAndSnapshots;
        }

        /// <summary>
        /// Returns one label per LabelGroupId, the first returned in each group, as that group's
        /// representative; the Distinct after grouping uses SmartPathLabel's equality.
        /// </summary>
        public async Task<SmartPathLabel[]> GetProjectTakeoffLabelNames(Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<SmartPathLabel> repo = await db.GetRepository<SmartPathLabel>();
            return (await repo.List(g => g.ProjectId == projectId && g.LabelGroupType == LabelGroupType))
                .GroupBy(g => g.LabelGroupId).Select(g => g.First())
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Labels of one group, one per LabelId, where duplicates of a LabelId keep the first row
        /// returned.
        /// </summary>
        public async Task<SmartPathLabel[]> GetProjectTakeoffLabelsForGroup(Guid projectId, int groupId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<SmartPathLabel> repo = await db.GetRepository<SmartPathLabel>();
            return (await repo.List(g => g.ProjectId == projectId && g.LabelGroupType == LabelGroupType && g.LabelGroupId == groupId))
                .DistinctBy(l => l.LabelId)
                .ToArray();
        }

        /// <summary>
        /// All labels of the project across groups, one per LabelId.
        /// </summary>
        public async Task<SmartPathLabel[]> GetProjectTakeoffLabels(Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<SmartPathLabel> repo = await db.GetRepository<SmartPathLabel>();
            return (await repo.List(g => g.ProjectId == projectId && g.LabelGroupType == LabelGroupType))
                .DistinctBy(l => l.LabelId)
                .ToArray();
        }

        /// <summary>
        /// Tag counterpart of GetProjectTakeoffLabelNames: the same grouping, filtered on
        /// TagGroupType 1 instead of 0.
        /// </summary>
        public async Task<SmartPathLabel[]> GetProjectTakeoffTagNames(Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<SmartPathLabel> repo = await db.GetRepository<SmartPathLabel>();
            return (await repo.List(g => g.ProjectId == projectId && g.LabelGroupType == TagGroupType))
                .GroupBy(g => g.LabelGroupId).Select(g => g.First())
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Tag counterpart of the per-group label query, filtered on TagGroupType.
        /// </summary>
        public async Task<SmartPathLabel[]> GetProjectTakeoffTagsForGroup(Guid projectId, int groupId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<SmartPathLabel> repo = await db.GetRepository<SmartPathLabel>();
            return (await repo.List(g => g.ProjectId == projectId && g.LabelGroupType == TagGroupType && g.LabelGroupId == groupId))
                .DistinctBy(l => l.LabelId)
                .ToArray();
        }

        /// <summary>
        /// Tag counterpart of the project-wide label query, one per LabelId.
        /// </summary>
        public async Task<SmartPathLabel[]> GetProjectTakeoffTags(Guid projectId)
        {
            IDatabaseConnection db = await _databaseService.GetUserDatabase(_accountService.Account);
            IRepository<SmartPathLabel> repo = await db.GetRepository<SmartPathLabel>();
            return (await repo.List(g => g.ProjectId == projectId && g.LabelGroupType == TagGroupType))
                .DistinctBy(l => l.LabelId)
                .ToArray();
        }

    }
}
