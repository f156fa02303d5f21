/*
 * Routes each request to a pool chosen by the adapter type named in its connection string,
 * creating one pool per type on first use and keeping it until Reset. The connection string is
 * parsed with DbConnectionStringBuilder: a missing adapter key means EmisWeb, and an unrecognised
 * one throws. TppSystmOne gets a pool that holds a single adapter behind a lock, while other types
 * get a pool backed by the shared memory cache. Config sets the expiry passed to pools created
 * after it runs, so pools that already exist keep the expiry they were built with.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Common;
using ClinicalSystemWrapper;
using System.Data.Common;
using com.mireto.pyrusium.contracts;

namespace com.mireto.pyrusconnect.edge {
    public class AdapterSwitcher : IAdapterFactory {
        /// <summary>
        /// Holds one pool per adapter type. GetOrAdd makes concurrent first requests for a type
        /// settle on a single stored pool, though the factory may run more than once.
        /// </summary>
        private readonly ConcurrentDictionary<AdapterType, ClinicalSystemPool> _clinicalSystemPools;

        /// <summary>
        /// Stays zero until Config sets it. Pools treat 0 as their default expiry and a negative
        /// value as no expiry, and the value is read only when a pool is created.
        /// </summary>
        protected int AdapterExpiryMinutes;

        public AdapterSwitcher() {
            _clinicalSystemPools = new ConcurrentDictionary<AdapterType, ClinicalSystemPool>();
        }

        public int PoolCount => _clinicalSystemPools.Count;

        /// <summary>
        /// Drops the pools without calling their Reset, so entries that list pools left in the
        /// shared memory cache remain and are found again by a new list pool of the same type.
        /// </summary>
        public void Reset() {
            _clinicalSystemPools.Clear();
        }

        public IPlugin Add(string connectionString) {
            return GetClinicalSystemPool(connectionString).Add(connectionString);
        }
        
        public string Get(RequestParams requestParams) {
            return GetClinicalSystemPool(requestParams.ConnectionString).Get(requestParams);
        }

        public string Post(RequestParams requestParams) {
            return GetClinicalSystemPool(requestParams.ConnectionString).Post(requestParams);
        }

        public void Put(RequestParams requestParams) {
            GetClinicalSystemPool(requestParams.ConnectionString).Put(requestParams);
        }

        public void Delete(RequestParams requestParams) {
            GetClinicalSystemPool(requestParams.ConnectionString).Delete(requestParams);
        }

        public void Config(string configUrl) {
            var urlParts = configUrl.Split('?');
            // Only the text after a single '?' is parsed, and keys and values are both
            // upper-cased. For example, "x?AdapterCache=true&AdapterExpiry=30" gives
            // ADAPTERCACHE=TRUE and ADAPTEREXPIRY=30. Pairs without '=' are skipped, "a=b=c" keeps
            // "b", and a repeated key makes ToDictionary throw.
            var keyPairs = (urlParts.Length == 2 ? urlParts[1] : configUrl).ToUpperInvariant().Split('&').Where(kvp => kvp.Contains('=')).Select(kvp => kvp.Split('=')).ToDictionary(kvp => kvp[0], kvp => kvp[1]);

            if (keyPairs.ContainsKey("ADAPTERCACHE")) {
                StringCache.Enabled = keyPairs["ADAPTERCACHE"] == "TRUE";
            }

            if (keyPairs.ContainsKey("ADAPTEREXPIRY")) {
                // If the value does not parse, TryParse writes 0 here, which puts later pools back
                // on the default expiry.
                int.TryParse(keyPairs["ADAPTEREXPIRY"], out AdapterExpiryMinutes);
            }
        }

        protected ClinicalSystemPool GetClinicalSystemPool(string connectionString) {
            var adapterType = GetClinicalSystemType(connectionString);
            return GetClinicalSystemPool(adapterType);
        }

        private static AdapterType GetClinicalSystemType(string connectionString) {
            AdapterType adapterType;
            // Enum parsing ignores case, so "adapter=tppsystmone" gives TppSystmOne. Numeric text
            // such as "3" also parses, even for numbers outside the enum, and those values then
            // fail when the adapter is built.
            var adapterString = GetValueForKey(connectionString, "adapter", "EmisWeb");

            if (Enum.TryParse(adapterString, true, out adapterType)) {
                return adapterType;
            }

            throw new ArgumentException("The connection string contains an invalid adapter type");
        }

        private ClinicalSystemPool GetClinicalSystemPool(AdapterType adapterType) {
            return _clinicalSystemPools.GetOrAdd(adapterType, CreateClinicalSystemPool);
        }

        /// <summary>
        /// Key lookup in DbConnectionStringBuilder ignores case. Malformed connection strings raise
        /// ArgumentException, which is rewrapped with a fixed message and the original kept as the
        /// inner exception.
        /// </summary>
        private static string GetValueForKey(string connectionString, string key, string defaultValue = null) {
            try {
                var builder = new DbConnectionStringBuilder {
                    ConnectionString = connectionString
                };

                return builder.ContainsKey(key) ? builder[key].ToString() : defaultValue;
            }
            catch (ArgumentException e) {
                throw new ArgumentException("Invalid connection string", e);
            }
        }

        private ClinicalSystemPool CreateClinicalSystemPool(AdapterType adapterType) {
            // The expiry is copied into the pool at this point, so a later Config does not reach
            // pools that already exist.
            return IsSynchronous(adapterType) ?
                ClinicalSystemSingleInstance.Create(adapterType, AdapterExpiryMinutes) :
                ClinicalSystemList.Create(adapterType, AdapterExpiryMinutes);
        }

        private static bool IsSynchronous(AdapterType adapterType) {
            return adapterType == AdapterType.TppSystmOne;
        }
    }
}
