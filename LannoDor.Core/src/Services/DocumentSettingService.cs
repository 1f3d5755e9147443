/*
 * Keeps, per document, a JSON list of hidden ids in the current account's user database, and reads
 * or edits that list. Single or batched visibility changes are grouped by document. Each group
 * loads the document's stored setting or starts a new one, toggles ids in a working list and
 * serializes it back. All touched settings are then written in one InsertOrUpdateAll call. Takeoff
 * snapshot ids go into the same hidden list as layer ids, so both kinds of update edit one stored
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Helpers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Services
{
    public class DocumentSettingService : IDocumentSettingService
    {
        private readonly AccountService _accountService;
        private readonly IDatabaseService _db;

        public DocumentSettingService(AccountService accountService, IDatabaseService db)
        {
            _accountService = accountService;
            _db = db;
        }

        /// <summary>
        /// Reads one document's setting and hands it to the private overload. That overload returns
        /// an empty array when Get finds no row.
        /// </summary>
        public async Task<Guid[]> GetHiddenLayerIds(Guid documentId)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account, true);
            var documentSettingRepo = await userDb.GetRepository<DocumentSetting>();
            var documentSetting = await documentSettingRepo.Get(d => d.DocumentId == documentId);
            return GetHiddenLayerIds(documentSetting);
        }

        public Task UpdateLayerVisibility(Guid documentId, Guid layerId, bool visible) =>
            UpdateLayerVisibility(new[] { new LayerVisibilitySetting(documentId, layerId, visible) });

        public async Task UpdateLayerVisibility(IEnumerable<LayerVisibilitySetting> layerVisibilitySettings)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account, true);
            var documentSettingRepo = await userDb.GetRepository<DocumentSetting>();
            // Grouping by DocumentId gives one fetch and one saved row per document. For example,
            // three settings for document A and one for document B yield two DocumentSetting rows.
            var documentSettings = await layerVisibilitySettings
                .GroupBy(setting => setting.DocumentId)
                .SelectAsync(async group =>
                {
                    var documentId = group.Key;
                    // A document with no stored row gets a fresh DocumentSetting, which the later
                    // InsertOrUpdateAll stores.
                    var documentSetting = await documentSettingRepo.Get(d => d.DocumentId == documentId)
                     ?? new DocumentSetting { DocumentId = documentId };
                    return UpdateDocumentSetting(documentSetting, group.ToArray());
                });
            // Nothing is written until every group has been processed, and then all rows are saved
            // together.
            await documentSettingRepo.InsertOrUpdateAll(documentSettings);
        }

        public async Task UpdateSmartPathLayerVisibility(IEnumerable<TakeoffSnapshotVisibilitySetting> takeoffLayerVisibilitySettings)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account, true);
            var documentSettingRepo = await userDb.GetRepository<DocumentSetting>();
            // Follows the same flow as UpdateLayerVisibility, but the ids come from
            // TakeoffSnapshotId.
            var documentSettings = await takeoffLayerVisibilitySettings
                .GroupBy(setting => setting.DocumentId)
                .SelectAsync(async group =>
                {
                    var documentId = group.Key;
                    var documentSetting = await documentSettingRepo.Get(d => d.DocumentId == documentId)
                     ?? new DocumentSetting { DocumentId = documentId };
                    return UpdateSmartPathLayerDocumentSetting(documentSetting, group.ToArray());
                });
            await documentSettingRepo.InsertOrUpdateAll(documentSettings);
        }

        public Task UpdateSmartPathLayerVisibility(Guid documentId, Guid takeoffSnapshotId, bool visible) =>
            UpdateSmartPathLayerVisibility(new[] { new TakeoffSnapshotVisibilitySetting(documentId, takeoffSnapshotId, visible) });

        /// <summary>
        /// Applies the changes in order, so a later entry for the same layer wins. The Contains
        /// checks keep the list free of duplicates, so hiding an already hidden layer changes
        /// nothing. Trace: with stored hidden [A] and settings (B hidden, A visible), the result is
        /// [B].
        /// </summary>
        private DocumentSetting UpdateDocumentSetting(DocumentSetting documentSetting, LayerVisibilitySetting[] layerVisibilitySettings)
        {
            var hiddenLayerIds = new List<Guid>(GetHiddenLayerIds(documentSetting));

            foreach (var setting in layerVisibilitySettings)
            {
                // Settings aimed at another document are skipped rather than written into this
                // row.
                if (setting.DocumentId != documentSetting.DocumentId)
                {
                    continue;
                }

                if (setting.IsVisible && hiddenLayerIds.Contains(setting.LayerId))
                {
                    hiddenLayerIds.Remove(setting.LayerId);
                }
                else if (!setting.IsVisible && !hiddenLayerIds.Contains(setting.LayerId))
                {
                    hiddenLayerIds.Add(setting.LayerId);
                }
            }

            // The whole list replaces the stored string. An emptied list is still serialized, not
            // cleared.
            documentSetting.HiddenLayerIds = LannoDorMvxJsonConverter.Serialize(hiddenLayerIds);
            return documentSetting;
        }

        /// <summary>
        /// Uses the same toggle rules as UpdateDocumentSetting but keys on TakeoffSnapshotId. Once
        /// saved, a snapshot id is stored alongside layer ids with nothing to tell them apart.
        /// </summary>
        private DocumentSetting UpdateSmartPathLayerDocumentSetting(DocumentSetting documentSetting, TakeoffSnapshotVisibilitySetting[] takeoffSnapshotVisibilitySettings)
        {
            var hiddenLayerIds = new List<Guid>(GetHiddenLayerIds(documentSetting));

            foreach (var setting in takeoffSnapshotVisibilitySettings)
            {
                if (setting.DocumentId != documentSetting.DocumentId)
                {
                    continue;
                }

                if (setting.IsVisible && hiddenLayerIds.Contains(setting.TakeoffSnapshotId))
                {
                    hiddenLayerIds.Remove(setting.TakeoffSnapshotId);
                }
                else if (!setting.IsVisible && !hiddenLayerIds.Contains(setting.TakeoffSnapshotId))
                {
                    hiddenLayerIds.Add(setting.TakeoffSnapshotId);
                }
            }

            documentSetting.HiddenLayerIds = LannoDorMvxJsonConverter.Serialize(hiddenLayerIds);
            return documentSetting;
        }

        /// <summary>
        /// A null setting or a null or empty string yields an empty array, so a document without a
        /// row reads as having nothing hidden.
        /// </summary>
        private Guid[] GetHiddenLayerIds(DocumentSetting documentSetting) =>
            string.IsNullOrEmpty(documentSetting?.HiddenLayerIds)
            ? Array.Empty<Guid>()
            : LannoDorMvxJsonConverter.Deserialize<Guid[]>(documentSetting.HiddenLayerIds);
    }
}
