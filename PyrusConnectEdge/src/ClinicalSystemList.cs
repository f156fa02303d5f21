/*
 * Pool that keeps one lazily built adapter per distinct connection string in the process-wide
 * MemoryCache.Default, and each entry expires at an absolute time fixed when it is added. Entries
 * are Lazy wrappers, so concurrent first requests for the same string share whichever wrapper
 * AddOrGetExisting stored and build a single adapter. A failed build removes the entry so the next
 * call tries again. Because the cache is shared by every pool instance, Count filters keys by
 * adapter type and Reset empties the whole cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using ClinicalSystemWrapper;
using com.mireto.pyrusium.contracts;
using EmisAdapter;
using Common;
using EmisAdapter.EmisFhir1;
using InpsAdapter;
using BasicAppointmentAdapter;
using TppAdapter;

namespace com.mireto.pyrusconnect.edge {
    public class ClinicalSystemList : ClinicalSystemPool {
        protected ClinicalSystemList(AdapterType adapterType, int cacheExpiryMinutes) : base(adapterType, cacheExpiryMinutes) {
        }

        public static ClinicalSystemPool Create(AdapterType adapterType, int cacheExpiryMinutes = 0) {
            return new ClinicalSystemList(adapterType, cacheExpiryMinutes);
        }

        /// <summary>
        /// Keys are connection strings, so "Adapter=InpsVision;x=1" counts for InpsVision, and a
        /// key without "ADAPTER=" counts only for the EmisWeb pool.
        /// </summary>
        public override long Count => MemoryCache.Default.Count(KeyContainsAdapterType);

        private bool KeyContainsAdapterType(KeyValuePair<string, object> kvp) {
            //quick check for entries with the correct adapter - not robust
            var key = kvp.Key.ToUpperInvariant();
            if (AdapterType == AdapterType.EmisWeb && !key.Contains("ADAPTER=")) {
                return true; //default adapter, as none need be given in the connection string
            }
            return key.Contains("ADAPTER=" + AdapterType.ToString().ToUpperInvariant());
        }

        public override void Reset() {
            // Removes every entry in MemoryCache.Default, including entries that belong to other
            // adapter types.
            MemoryCache.Default.ToList().ForEach(kvp => MemoryCache.Default.Remove(kvp.Key));
        }

        protected override IPlugin GetClinicalSystem(string connectionString) {
            var lazy = new Lazy<IPlugin>(() => CreateClinicalSystem(connectionString));
            // AddOrGetExisting returns null when the new wrapper was stored, otherwise the wrapper
            // already there. A hit does not renew the expiry, because the policy applies only to
            // new entries.
            var existing = MemoryCache.Default.AddOrGetExisting(connectionString, lazy, AbsoluteExpiryPolicy) as Lazy<IPlugin>;

            try {
                return (existing ?? lazy).Value;
            }
            catch (Exception ex) {
                // Lazy keeps a thrown exception, so without this removal every later call for the
                // string would rethrow it until the entry expired.
                MemoryCache.Default.Remove(connectionString);
                throw new InvalidOperationException($"Error adding clinical system adapter to cache ({ex.Message})", ex);
            }
        }

        protected override void AddClinicalSystem(string connectionString, IPlugin clinicalSystem) {
            // MemoryCache.Add does not replace an existing key, so if the string is already cached
            // the given adapter is not stored.
            MemoryCache.Default.Add(connectionString, new Lazy<IPlugin>(() => clinicalSystem), AbsoluteExpiryPolicy);
        }

        protected IPlugin GetValue(string key) {
            // The result is null when the key is absent or holds something other than a
            // Lazy<IPlugin>.
            var lazy = MemoryCache.Default.Get(key) as Lazy<IPlugin>;

            try {
                return lazy?.Value;
            }
            catch (Exception ex) {
                MemoryCache.Default.Remove(key);
                throw new InvalidOperationException("Error retrieving clinical system adapter from cache", ex);
            }
        }

        /// <summary>
        /// A new policy is built on each access, so each entry's deadline is now plus CacheExpiry:
        /// with the default 1440 minutes, that is one day after insertion.
        /// </summary>
        private CacheItemPolicy AbsoluteExpiryPolicy => new CacheItemPolicy {
            AbsoluteExpiration = CacheExpiry == TimeSpan.MaxValue ?
                ObjectCache.InfiniteAbsoluteExpiration :
                DateTimeOffset.Now.Add(CacheExpiry)
        };
    }
}
