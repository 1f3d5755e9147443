/*
 * Wraps an MvvmCross bundle of string pairs so view models can read navigation values by key. Each
 * lookup first checks that the data is non-empty and holds the key. If that fails, Get returns
 * null and Get<T> returns default(T); otherwise Get returns the raw string and Get<T> passes it
 * through the caller's converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.ViewModels;
using LannoDor.Client;

namespace Models.Navigation
{
    [Obsolete("Only used for legacy navigation to replace the Init reflection pattern in MVX")]
    public class LegacyNavigationModel : MvxBundle
    {
        public LegacyNavigationModel()
        {
        }

        public LegacyNavigationModel(IDictionary<string, string> data)
            : base(data)
        {
        }

        /// <summary>
        /// For example, Get&lt;Guid&gt;("projectId", converter) on a bundle without that key
        /// returns Guid.Empty and never calls the converter.
        /// </summary>
        public T Get<T>(string key, Func<string, T> converter)
        {
            if (!HasDataForKey(key))
            {
                return default(T);
            }
            
            return converter(Data[key]);
        }

        public string Get(string key)
        {
            if (!HasDataForKey(key))
            {
                return null;
            }

            return Data[key];
        }

        private bool HasDataForKey(string key)
        {
            // ContainsKey only runs after the Any check has passed.
            return Data.Safe().Any() && Data.ContainsKey(key);
        }
    }
}
