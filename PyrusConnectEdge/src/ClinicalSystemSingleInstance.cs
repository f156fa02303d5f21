/*
 * Pool that holds at most one adapter, tied to the connection string it was built for. A request
 * with the same string gets the held adapter until CacheExpiry has passed since it was created. A
 * different string, or an expired adapter, causes a new one to be built that replaces the old, so
 * alternating strings rebuild on every call. Each request method holds one lock across lookup,
 * creation and the adapter call, so requests run one at a time, while Reset and Count do not take
 * the lock.
 */
using System;
using ClinicalSystemWrapper;
using com.mireto.pyrusium.contracts;

namespace com.mireto.pyrusconnect.edge {
    public class ClinicalSystemSingleInstance : ClinicalSystemPool {
        private readonly object _thisLock = new object();
        private IPlugin _currentClinicalSystem;
        private string _currentConnection;
        /// <summary>
        /// Set to MaxValue while the pool is empty. The null checks decide whether it is empty
        /// before this value is compared.
        /// </summary>
        private DateTime _created;

        protected ClinicalSystemSingleInstance(AdapterType adapterType, int cacheExpiryMinutes) : base(adapterType, cacheExpiryMinutes) {
            _created = DateTime.MaxValue;
        }

        public static ClinicalSystemPool Create(AdapterType adapterType, int cacheExpiryMinutes = 0) {
            return new ClinicalSystemSingleInstance(adapterType, cacheExpiryMinutes);
        }

        public override long Count => _currentClinicalSystem == null ? 0 : 1;

        protected override IPlugin GetClinicalSystem(string connectionString) {
            return UseCurrentClinicalSystem(connectionString) ?? AddNewClinicalSystem(connectionString);
        }

        private IPlugin UseCurrentClinicalSystem(string connection) {
            // With CacheExpiry at 30 minutes and an adapter created at 10:00, a call at 10:31 gets
            // null and triggers a rebuild. When CacheExpiry is MaxValue, the age test is never
            // true.
            return _currentConnection == null || _currentClinicalSystem == null || _currentConnection != connection || (DateTime.Now.Subtract(_created) > CacheExpiry) ? null : _currentClinicalSystem;
        }

        /// <summary>
        /// If creation throws, the previous adapter and connection stay in place. The new adapter is
        /// returned even if a Reset has cleared it from the pool meanwhile.
        /// </summary>
        private IPlugin AddNewClinicalSystem(string connectionString) {
            var clinicalSystem = CreateClinicalSystem(connectionString);
            AddClinicalSystem(connectionString, clinicalSystem);
            return clinicalSystem;
        }

        protected override void AddClinicalSystem(string connectionString, IPlugin clinicalSystem) {
            _currentConnection = connectionString;
            _currentClinicalSystem = clinicalSystem;
            // The expiry is measured from this moment, not from the most recent use.
            _created = DateTime.Now;
        }

        public override void Reset() {
            _currentClinicalSystem = null;
            _currentConnection = null;
            _created = DateTime.MaxValue;
        }

        /// <summary>
        /// Add shares the lock with the request methods, so building an adapter here also waits for
        /// any request in progress.
        /// </summary>
        public override IPlugin Add(string connectionString) {
            lock (_thisLock) {
                return base.Add(connectionString);
            }
        }
        
        public override string Get(RequestParams requestParams) {
            lock (_thisLock) {
                return base.Get(requestParams);
            }
        }

        public override string Post(RequestParams requestParams) {
            lock (_thisLock) {
                return base.Post(requestParams);
            }
        }

        public override void Put(RequestParams requestParams) {
            lock (_thisLock) {
                base.Put(requestParams);
            }
        }

        public override void Delete(RequestParams requestParams) {
            lock (_thisLock) {
                base.Delete(requestParams);
            }
        }
    }
}
