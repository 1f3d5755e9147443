/*
 * Pairs a storage Uri with a Sas string. Instances come from Create or from the shared Empty
 * instance.
 */
namespace LannoDor.Core.Services.Entities
{
    using System;

    public class StorageInfo
    {
        public static StorageInfo Create(Uri uri, string sas)
        {
            return new StorageInfo
            {
                Uri = uri,
                Sas = sas
            };
        }

        public Uri Uri { get; private set; }

        public string Sas { get; private set; }

        /// <summary>
        /// Shared instance with both Uri and Sas null. The setters are private, so no outside code
        /// can change it.
        /// </summary>
        public static readonly StorageInfo Empty = new StorageInfo();
    }
}
