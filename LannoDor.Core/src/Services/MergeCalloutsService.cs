/*
 * Merges incoming smartlinks and hyperlinks into the current account's user database, one document
 * at a time, so that each document's hyperlinks carry the smartlinks' content and keep their own
 * stored geometry. The batch entry points group input by DocumentId and await each document in
 * turn. Each per-document method loads the stored counterpart records, saves the incoming batch,
 * then hands off to OverrideHyperlinksWithSmartlinks. That method pairs each smartlink with
 * overlapping hyperlinks of the same type and shape, then writes all upserts and then all
 * deletions in two batched calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public class MergeCalloutsService
    {
        private readonly IAccountService _accountService;
        private readonly IDatabaseService _db;
        private readonly ILogger _logger;

        public MergeCalloutsService(IAccountService accountService,
            IDatabaseService databaseService,
            ILoggerFactory loggerFactory)
        {
            _db = databaseService;
            _accountService = accountService;
            _logger = loggerFactory.GetLogger<MergeCalloutsService>();
        }

        /// <summary>
        /// Grouping by DocumentId means each document's stored counterparts are queried only once.
        /// A null array throws when Count() is called.
        /// </summary>
        public async Task MergeAndSaveSmartlinks(Smartlink[] smartlinks)
        {
            _logger.Trace($"Received {smartlinks.Count()} smartlinks when syncing");
            var smarlinksPerDocument = smartlinks
                .GroupBy(h => h.DocumentId)
                .ToDictionary(h => h.Key, h => h.ToList());

            foreach (var smartlink in smarlinksPerDocument)
                await MergeAndSaveSmartlinksForDocument(smartlink.Key, smartlink.Value);
        }

        public async Task MergeAndSaveHyperlinks(Hyperlink[] hyperlinks)
        {
            _logger.Trace($"Received {hyperlinks.Count()} hyperlinks when syncing");
            var hyperlinksPerDocument = hyperlinks
                .GroupBy(h => h.DocumentId)
                .ToDictionary(h => h.Key, h => h.ToList());

            foreach (var hyperlink in hyperlinksPerDocument)
                await MergeAndSaveHyperlinksForDocument(hyperlink.Key, hyperlink.Value);
        }

        /// <summary>
        /// Lets the smartlinks stored for a document take over the hyperlinks stored for it.
        /// </summary>
        public async Task SyncHyperlinks(Guid documentId)
        {
            // Nothing new is saved here. Only the smartlinks and hyperlinks already stored for the
            // document are reconciled, and the method returns without changes when the document
            // has no smartlinks.
            var userDB = await _db.GetUserDatabase(_accountService.Account, true);
            var smartlinkRepo = await userDB.GetRepository<Smartlink>();
            var hyperlinkRepo = await userDB.GetRepository<Hyperlink>();
            var smartlinks = await smartlinkRepo.List(h => h.DocumentId == documentId);
            if (smartlinks.None())
                return;

            var hyperlinks = await hyperlinkRepo.List(h => h.DocumentId == documentId);
            await OverrideHyperlinksWithSmartlinks(hyperlinkRepo, smartlinks, hyperlinks);
        }

        private async Task MergeAndSaveHyperlinksForDocument(Guid documentId, List<Hyperlink> hyperlinks)
        {
            if (hyperlinks.None())
                return;

            var userDB = await _db.GetUserDatabase(_accountService.Account, true);
            var smartlinkRepo = await userDB.GetRepository<Smartlink>();
            var hyperlinkRepo = await userDB.GetRepository<Hyperlink>();
            var smartlinks = await smartlinkRepo.List(h => h.DocumentId == documentId);

            // The incoming hyperlinks are saved before reconciling. The override then matches
            // against this incoming batch, not against every stored hyperlink for the document.
            await hyperlinkRepo.InsertOrUpdateAll(hyperlinks);

            if (smartlinks.None())
            {
                _logger.Trace($"Updating {hyperlinks.Count} hyperlinks");
                return;
            }

            await OverrideHyperlinksWithSmartlinks(hyperlinkRepo, smartlinks, hyperlinks);
        }

        private async Task MergeAndSaveSmartlinksForDocument(Guid documentId, List<Smartlink> smartlinks)
        {
            if (smartlinks.None())
                return;

            var userDB = await _db.GetUserDatabase(_accountService.Account, true);
            var smartlinkRepo = await userDB.GetRepository<Smartlink>();
            var hyperlinkRepo = await userDB.GetRepository<Hyperlink>();
            var hyperlinks = await hyperlinkRepo.List(h => h.DocumentId == documentId);

            // Smartlinks are always saved first, whichever branch follows.
            await smartlinkRepo.InsertOrUpdateAll(smartlinks);

            if (hyperlinks.None())
            {
                // With no stored links for the document, each active smartlink becomes a
                // smartlink-flagged link (isSmartlink true) and inactive ones are skipped.
                await hyperlinkRepo.InsertAll(
                    smartlinks
                        .Where(s => s.IsActive).Select(s => Hyperlink.CreateHyperlink(s.DocumentId, s, isSmartlink: true))
                        .ToList()
                );
                _logger.Trace($"Updating {smartlinks.Count} smartlinks");
                return;
            }

            // Inactive smartlinks are passed on here as well, so the override can delete the
            // hyperlinks they match.
            await OverrideHyperlinksWithSmartlinks(hyperlinkRepo, smartlinks, hyperlinks);
        }

        private async Task OverrideHyperlinksWithSmartlinks(IRepository<Hyperlink> hyperlinkRepo,
            List<Smartlink> smartlinks, List<Hyperlink> hyperlinks)
        {
            var hyperlinksToAddOrUpdate = new List<Hyperlink>();
            var hyperlinksToRemove = new List<Hyperlink>();

            // Each smartlink ends in one of three cases: active with no overlap, inactive, or
            // active with at least one overlap.
            foreach (var smartlink in smartlinks)
            {
                // The candidate is built before matching because its HyperlinkType and
                // HyperlinkShape are the match criteria.
                var hyperlink = Hyperlink.CreateHyperlink(smartlink.DocumentId, smartlink, isSmartlink: true);
                var hyperlinkRect = new System.Drawing.RectangleF(smartlink.X, smartlink.Y, smartlink.Width,
                    smartlink.Height);

                // RectangleF.IntersectsWith needs a real overlap, and rectangles that only share
                // an edge do not count. A smartlink at (0,0,10,10) matches a hyperlink at
                // (5,5,10,10) but not one at (10,0,5,5).
                var existingHyperlinks = hyperlinks
                    .Where(x => hyperlinkRect.IntersectsWith(new System.Drawing.RectangleF(x.X, x.Y, x.Width, x.Height)) &&
                                x.HyperlinkType == hyperlink.HyperlinkType &&
                                x.HyperlinkShape == hyperlink.HyperlinkShape)
                    .ToArray();

                // An active smartlink with no overlapping hyperlink becomes a new hyperlink at the
                // smartlink's own position.
                if (existingHyperlinks.None() && smartlink.IsActive)
                {
                    hyperlinksToAddOrUpdate.Add(hyperlink);
                    continue;
                }

                // For an inactive smartlink, only the first overlapping hyperlink whose Text
                // equals the smartlink's Text is removed. Other overlaps stay, and nothing is
                // added.
                if (!smartlink.IsActive)
                {
                    var existingHyperlink = existingHyperlinks.FirstOrDefault(x => x.Text == smartlink.Text);
                    if (existingHyperlink is not null)
                        hyperlinksToRemove.Add(existingHyperlink);

                    continue;
                }

                // When several hyperlinks overlap, the first in list order wins, and the remaining
                // overlaps are left as they are.
                var matchingHyperlink = existingHyperlinks.First();
                matchingHyperlink.IsSmartlink = true;

                // A match with a different Id is deleted, because the candidate replaces it under
                // its own Id. A match with the same Id is simply overwritten by the upsert.
                if (matchingHyperlink.Id != hyperlink.Id)
                    hyperlinksToRemove.Add(matchingHyperlink);

                // Geometry, rotation, shape and type come from the matched hyperlink, so the
                // stored placement survives while the candidate keeps its other values.
                hyperlink.X = matchingHyperlink.X;
                hyperlink.Y = matchingHyperlink.Y;
                hyperlink.Width = matchingHyperlink.Width;
                hyperlink.Height = matchingHyperlink.Height;
                hyperlink.Rotation = matchingHyperlink.Rotation;
                hyperlink.HyperlinkShape = matchingHyperlink.HyperlinkShape;
                hyperlink.HyperlinkType = matchingHyperlink.HyperlinkType;

                hyperlinksToAddOrUpdate.Add(hyperlink);
            }

            // Upserts run before deletions, and each list is written with a single repository
            // call.
            if (hyperlinksToAddOrUpdate.Any())
            {
                _logger.Trace($"Updating {hyperlinksToAddOrUpdate.Count} hyperlinks");
                await hyperlinkRepo.InsertOrUpdateAll(hyperlinksToAddOrUpdate);
            }

            if (hyperlinksToRemove.Any())
            {
                _logger.Trace($"Removing {hyperlinksToRemove.Count} hyperlinks");
                await hyperlinkRepo.DeleteAll(hyperlinksToRemove, x => x.Id);
            }
        }
    }
}
