/*
 * Reads and writes the takeoff data of one project. Seven sync methods each build the route for
 * one table, add the query string that ClientHelper.GetSyncQueryString makes from the row
 * versions, and read the answer into that table's sync type, while two batch methods PUT snapshots
 * or snapshot permissions and read back an UpdateResult. GetSyncMetadata passes only the start row
 * version. Every call goes through the one HttpClient and ToServerResult, and the class holds no
 * other state.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Requests;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Entities.SmartPath.Sync;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Extensions;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;

namespace LannoDor.Client
{
    /// <summary>
    /// Every path is relative to the HttpClient's base address and sits under
    /// project/{projectId}/takeoffs.
    /// </summary>
    public class SmartPathClient : ISmartPathClient
    {
        private readonly HttpClient _httpClient;

        public SmartPathClient(HttpClient httpClient)
        {
            // Stored as given and never disposed here; the routes below are relative to its base
            // address.
            _httpClient = httpClient;
        }

        /// <summary>
        /// Gives "project/{projectId}/takeoffs" with no trailing slash, so each route appends
        /// "/segment"; the Guid is written in its default hyphenated form.
        /// </summary>
        private static string Root(Guid projectId) => $"project/{projectId}/takeoffs";

        public Task<ServerResult<SyncMetadata>> GetSyncMetadata(Guid projectId, byte[] startRowVersion)
        {
            // Current and end row versions are passed as null, so the metadata query depends only
            // on where the sync starts.
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, null, null);
            return _httpClient.GetAsync($"{Root(projectId)}/sync/metadata{queryString}").ToServerResult<SyncMetadata>();
        }

        public Task<ServerResult<SmartPathAnnotationSync>> GetSmartPathAnnotations(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            // The same three row versions pass through unchanged in every sync method below; only
            // the segment before "/sync" and the payload type differ, such as "annotations" with
            // SmartPathAnnotationSync here.
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/annotations/sync{queryString}").ToServerResult<SmartPathAnnotationSync>();
        }

        public Task<ServerResult<SmartPathGeometrySync>> GetSmartPathGeometries(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/geometries/sync{queryString}").ToServerResult<SmartPathGeometrySync>();
        }

        public Task<ServerResult<SmartPathLabelSync>> GetSmartPathLabels(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/labels/sync{queryString}").ToServerResult<SmartPathLabelSync>();
        }

        public Task<ServerResult<SmartPathGeometryLabelRelationSync>> GetSmartPathGeometryLabelRelations(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // The segment here is hyphenated, "geometry-label-relations", and must match the
            // server's route exactly.
            return _httpClient.GetAsync($"{Root(projectId)}/geometry-label-relations/sync{queryString}").ToServerResult<SmartPathGeometryLabelRelationSync>();
        }

        public Task<ServerResult<TakeoffSnapshotSync>> GetTakeoffSnapshots(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/snapshots/sync{queryString}").ToServerResult<TakeoffSnapshotSync>();
        }

        public Task<ServerResult<TakeoffSnapshotPermissionSync>> GetTakeoffSnapshotPermissions(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            // The snapshot permissions read here are the same kind of entity that
            // UpdateTakeoffSnapshotPermissions writes back.
            return _httpClient.GetAsync($"{Root(projectId)}/snapshot-permissions/sync{queryString}").ToServerResult<TakeoffSnapshotPermissionSync>();
        }

        public Task<ServerResult<TakeoffSnapshotDocumentSync>> GetTakeoffSnapshotDocuments(Guid projectId, byte[] startRowVersion, byte[] currentRowVersion, byte[] endRowVersion)
        {
            var queryString = ClientHelper.GetSyncQueryString(startRowVersion, currentRowVersion, endRowVersion);
            return _httpClient.GetAsync($"{Root(projectId)}/snapshot-documents/sync{queryString}").ToServerResult<TakeoffSnapshotDocumentSync>();
        }

        public Task<ServerResult<UpdateResult>> UpdateTakeoffSnapshotPermissions(Guid projectId, TakeoffSnapshotPermission[] entities)
        {
            // The projectId goes both into the route and into the batch request body, next to the
            // permissions array.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/snapshot-permissions", new TakeoffSnapshotPermissionsBatchRequest(entities, projectId)).ToServerResult<UpdateResult>();
        }

        public Task<ServerResult<UpdateResult>> UpdateTakeoffSnapshots(Guid projectId, TakeoffSnapshot[] entities)
        {
            // Same shape as the permissions update: the snapshots travel in a
            // TakeoffSnapshotsBatchRequest built with the projectId and are sent as JSON by PUT.
            return _httpClient.PutAsJsonAsync($"{Root(projectId)}/snapshots", new TakeoffSnapshotsBatchRequest(entities, projectId)).ToServerResult<UpdateResult>();
        }
    }
}
