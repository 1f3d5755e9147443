/*
 * Holds the choices of an export configuration modal in Rx subjects: available folder layers,
 * selected layer ids, archive type, layer permission flags and two boolean options. Each value
 * subject is a BehaviorSubject seeded with a default, so a subscriber gets the current value at
 * once, and each Get method reads that value by awaiting Take(1). Update, Append and Remove
 * methods read the current value where needed and push a new one with OnNext. A separate plain
 * subject carries the final confirm or cancel decision from SelectionComplete to whoever awaits
 * AwaitSelectionCompleted.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace LannoDor.Core.Services.Modals
{
    public class ModalExportDocumentConfigService
    {
        private readonly ISubject<FolderLayer[]> _availableFolderLayersSubject = new BehaviorSubject<FolderLayer[]>(Array.Empty<FolderLayer>());
        private readonly ISubject<Guid[]> _selectedFolderLayerIdsSubject = new BehaviorSubject<Guid[]>(Array.Empty<Guid>());
        private readonly ISubject<ArchiveType> _archiveTypeSubject = new BehaviorSubject<ArchiveType>(ArchiveType.ProjectFolder);
        /// <summary>
        /// Treated as bit flags by AppendLayerPermission and RemoveLayerPermission, starting from
        /// Public alone.
        /// </summary>
        private readonly ISubject<ExportLayerPermission> _layerPermissionSubject = new BehaviorSubject<ExportLayerPermission>(ExportLayerPermission.Public);
        private readonly ISubject<Boolean> _includeAllRevisionsSubject = new BehaviorSubject<Boolean>(false);
        private readonly ISubject<Boolean> _includeOnlyPdfsSubject = new BehaviorSubject<Boolean>(false);
        /// <summary>
        /// A plain Subject keeps no value, so a SelectionComplete call made before anyone awaits
        /// AwaitSelectionCompleted is dropped.
        /// </summary>
        private readonly ISubject<Boolean> _executionSubject = new Subject<Boolean>();
        public ModalExportDocumentConfigService()
        {
        }

        public IObservable<ArchiveType> GetAndObserveArchiveType()
            => _archiveTypeSubject;

        /// <summary>
        /// Awaiting Take(1) on a BehaviorSubject yields its current value right away, because the
        /// subject replays its latest value to each new subscriber.
        /// </summary>
        public async Task<ArchiveType> GetArchiveType()
            => await _archiveTypeSubject.Take(1);

        public IObservable<ExportLayerPermission> GetAndObserveLayerPermission()
            => _layerPermissionSubject;

        public async Task<ExportLayerPermission> GetLayerPermission()
            => await _layerPermissionSubject.Take(1);

        public void UpdateArchiveType(ArchiveType type)
            => _archiveTypeSubject.OnNext(type);

        /// <summary>
        /// Resets the archive type to ProjectFolder only when it is currently None; any other value
        /// is left as is and nothing is emitted.
        /// </summary>
        public async Task UpdateArchiveType()
        {
            var currentArchiveType = await _archiveTypeSubject.Take(1);
            if (currentArchiveType == ArchiveType.None)
            {
                UpdateArchiveType(ArchiveType.ProjectFolder);
            }
        }

        /// <summary>
        /// Combines with bitwise OR: if the current value holds flag A and B is appended, the new
        /// value holds A and B, and appending A again leaves it unchanged.
        /// </summary>
        public async Task AppendLayerPermission(ExportLayerPermission layerPermission)
        {
            var existingLayerPermission = await GetLayerPermission();
            _layerPermissionSubject.OnNext(existingLayerPermission | layerPermission);
        }

        /// <summary>
        /// Clears the given bits with AND NOT; removing a flag that is not set still pushes the
        /// same value again to observers.
        /// </summary>
        public async Task RemoveLayerPermission(ExportLayerPermission layerPermission)
        {
            var existingLayerPermission = await GetLayerPermission();
            _layerPermissionSubject.OnNext(existingLayerPermission & ~layerPermission);
        }

        public async Task<FolderLayer[]> GetAvailableFolderLayers()
            => await _availableFolderLayersSubject.Take(1);


        /// <summary>
        /// The new list is pushed before the selection is cleared, so selection observers react
        /// after the list has changed; earlier selected ids are dropped even if they remain in the
        /// new list.
        /// </summary>
        public void UpdateAvailableFolderLayers(FolderLayer[] folderLayers)
        {
            _availableFolderLayersSubject.OnNext(folderLayers);
            _selectedFolderLayerIdsSubject.OnNext(Array.Empty<Guid>());
        }

        public async Task<Guid[]> GetSelectedFolderLayerIds()
            => await _selectedFolderLayerIdsSubject.Take(1);

        public IObservable<Guid[]> GetAndObserveSelectedFolderLayerIds()
        => _selectedFolderLayerIdsSubject;

        public async Task<Boolean> GetIncludeAllRevisions()
            => await _includeAllRevisionsSubject.Take(1);

        public void UpdateIncludeAllRevisions(Boolean value)
            => _includeAllRevisionsSubject.OnNext(value);

        public IObservable<Boolean> GetAndObserveIncludeAllRevisions()
            => _includeAllRevisionsSubject;

        public async Task<Boolean> GetIncludeOnlyPdfs()
            => await _includeOnlyPdfsSubject.Take(1);

        public void UpdateIncludeOnlyPdfs(Boolean value)
            => _includeOnlyPdfsSubject.OnNext(value);

        public IObservable<Boolean> GetAndObserveIncludeOnlyPdfs()
            => _includeOnlyPdfsSubject;

        /// <summary>
        /// Adds the id at the end only when absent, so ids stay unique and a duplicate call emits
        /// nothing.
        /// </summary>
        public async Task AppendSelectedFolderLayerId(Guid folderLayerId)
        {
            var selectedFolderLayerIds = await GetSelectedFolderLayerIds();
            if (!selectedFolderLayerIds.Contains(folderLayerId))
            {
                var ids = selectedFolderLayerIds.Concat(new[] { folderLayerId }).ToArray();
                _selectedFolderLayerIdsSubject.OnNext(ids);
            }
        }

        /// <summary>
        /// Emits only when the id was present; Except also removes any repeated ids from the
        /// remaining array.
        /// </summary>
        public async Task RemoveSelectedFolderLayerId(Guid folderLayerId)
        {
            var selectedFolderLayerIds = await GetSelectedFolderLayerIds();
            if (selectedFolderLayerIds.Contains(folderLayerId))
            {
                var ids = selectedFolderLayerIds.Except(new[] { folderLayerId }).ToArray();
                _selectedFolderLayerIdsSubject.OnNext(ids);
            }
        }

        /// <summary>
        /// Completes with the first SelectionComplete value pushed after this call; true and false
        /// both arrive here, and the caller reads the flag.
        /// </summary>
        public Task<Boolean> AwaitSelectionCompleted()
            => _executionSubject.Take(1).ToTask();

        public void SelectionComplete(Boolean shouldExecuteSelection)
            => _executionSubject.OnNext(shouldExecuteSelection);
    }
}
