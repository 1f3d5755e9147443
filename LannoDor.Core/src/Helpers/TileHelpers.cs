/*
 * Builds the grid of image tiles for one page of a document. GetTiles looks up the project's
 * storage location and works out how many tiles cover the page at the device's tile size.
 * GetTileDefinitions then creates one tile URL per grid cell, with the storage sas string
 * attached.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.Helpers
{
    public static class TileHelpers
    {
        private static IDeviceInfo? _deviceInfo;

        /// <summary>
        /// The device info is resolved from the MvvmCross container on first use and cached for
        /// later calls.
        /// </summary>
        private static IDeviceInfo DeviceInfo =>
            _deviceInfo ??= Mvx.IoCProvider!.Resolve<IDeviceInfo>();

        public static async Task<TileCollection?> GetTiles(this DocumentItemViewModel document, IProjectService projectService, int page)
        {
            // A document without tiles, or without a storage location, yields null instead of a
            // collection.
            if (document.Document.TilesSize == 0)
                return null;

            var storageInfo = await projectService.GetStorageInfo(document.Document.ProjectId);
            
            var documentUrl = document.Document.GetDocumentLocationUri(storageInfo.Uri);

            if (documentUrl == null)
                return null;

            var size = document.Document.GetDocumentSizeForPage(page);

            double nbHorizontalTiles = size.Width / DeviceInfo.TileSize;
            double nbVerticalTiles = size.Height / DeviceInfo.TileSize;

            // Both counts are doubled and then rounded up to whole tiles before the grid is built.
            return GetTileDefinitions(documentUrl, storageInfo.Sas, page, DeviceInfo.GetTileScale(), (int)Math.Ceiling(nbHorizontalTiles * 2), (int)Math.Ceiling(nbVerticalTiles * 2));
        }

        public static TileCollection GetTileDefinitions(Uri document, string sas, int page, string subfolder, int horizontalTiles, int verticalTiles)
        {
            var horizontalTilesList = Enumerable.Range(0, horizontalTiles);
            var verticalTilesList = Enumerable.Range(0, verticalTiles);

            // Lists every column/row pair column by column, so all rows of column 0 come first.
            var horizontalBoundsQuery = horizontalTilesList.SelectMany(x => verticalTilesList.Select(y => new { HorizontalIndex = x, VerticalIndex = y }));

            var tiles = horizontalBoundsQuery.Select(tilePosition =>
            {
                // Page, column and row are padded to three digits inside the scale subfolder, so
                // page 3, column 1, row 0 gives tile_003_001_000.png. The sas string is then
                // combined with that URI as a relative URI.
                var uri = new Uri(document, $"{subfolder}/tile_{page:000}_{tilePosition.HorizontalIndex:000}_{tilePosition.VerticalIndex:000}.png");
                var imageUrl = new Uri(uri, sas);
                return new TileDefinition {
                    HorizontalIndex = tilePosition.HorizontalIndex,
                    VerticalIndex = tilePosition.VerticalIndex,
                    ImageUrl = imageUrl
                };
            }).ToArray();

            // TileSize is set to 512 here, apart from DeviceInfo.TileSize used for the counts.
            return new TileCollection {
                TileSize = 512,
                Tiles = tiles,
                HorizontalTileCount = horizontalTiles,
                VerticalTileCount = verticalTiles,
            };
        }
    }
}
