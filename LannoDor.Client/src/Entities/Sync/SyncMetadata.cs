using Newtonsoft.Json;

namespace LannoDor.Client.Entities.Sync
{
    /// <summary>
    /// What a project sync from a row version on will bring: the row version it ends at and, per
    /// entity, how many rows changed and whether that entity must be synced in full.
    /// </summary>
    public class SyncMetadata
    {
        public bool ForceFullSync { get; set; }

        public byte[] EndRowVersion { get; set; }

        public EntitySummary[] Entities { get; set; }

        public class EntitySummary
        {
            public string Name { get; set; }

            /// <summary>
            /// The entity's name, as the project sync reads it.
            /// </summary>
            [JsonIgnore]
            public string Entity => Name;

            public int Count { get; set; }

            public bool FullSync { get; set; }
        }
    }
}
