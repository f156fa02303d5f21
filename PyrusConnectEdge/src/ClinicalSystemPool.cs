/*
 * Base for adapter pools that serve one adapter type. Each request method gets an adapter for the
 * request's connection string through GetClinicalSystem, which subclasses implement, and then
 * forwards the URL, data and headers to it. The constructor fixes CacheExpiry, and
 * CreateClinicalSystem builds a fresh adapter of the pool's type wrapped in ClinicalSystem. Add
 * only resolves the adapter, building and storing one if none is held, and returns it.
 */
using System;
using ClinicalSystemWrapper;
using com.mireto.pyrusium.contracts;
using EmisAdapter.EmisFhir1;
using InpsAdapter;
using BasicAppointmentAdapter;

namespace com.mireto.pyrusconnect.edge {
    public abstract class ClinicalSystemPool : IAdapterPool {
        protected const int DefaultCacheExpiryMinutes = 1440;// 24 hours;

        /// <summary>
        /// TimeSpan.MaxValue stands for no expiry. Subclasses check for it rather than adding it to
        /// the current time, which would overflow.
        /// </summary>
        protected readonly TimeSpan CacheExpiry;

        public AdapterType AdapterType { get; protected set; }

        public abstract long Count { get; }
        public abstract void Reset();

        public virtual IPlugin Add(string connectionString) {
            return GetClinicalSystem(connectionString);
        }

        public virtual string Get(RequestParams requestParams) {
            return GetClinicalSystem(requestParams.ConnectionString).Get(requestParams.Url, requestParams.Headers);
        }

        public virtual string Post(RequestParams requestParams) {
            return GetClinicalSystem(requestParams.ConnectionString).Post(requestParams.Url, requestParams.Data, requestParams.Headers);
        }

        public virtual void Put(RequestParams requestParams) {
            GetClinicalSystem(requestParams.ConnectionString).Put(requestParams.Url, requestParams.Data, requestParams.Headers);
        }

        public virtual void Delete(RequestParams requestParams) {
            GetClinicalSystem(requestParams.ConnectionString).Delete(requestParams.Url, requestParams.Headers);
        }

        protected abstract IPlugin GetClinicalSystem(string connectionString);
        protected abstract void AddClinicalSystem(string connectionString, IPlugin clinicalSystem);

        /// <summary>
        /// The minutes map as follows: 0 becomes 1440 (a day), any negative value becomes
        /// TimeSpan.MaxValue, and 30 becomes thirty minutes.
        /// </summary>
        protected ClinicalSystemPool(AdapterType adapterType, int cacheExpiryMinutes) {
            if (cacheExpiryMinutes == 0) {
                cacheExpiryMinutes = DefaultCacheExpiryMinutes;
            }

            CacheExpiry = cacheExpiryMinutes < 0 ? TimeSpan.MaxValue : TimeSpan.FromMinutes(cacheExpiryMinutes);

            AdapterType = adapterType;
        }

        /// <summary>
        /// Each call constructs a new adapter, and keeping it is left to the subclass's
        /// AddClinicalSystem or cache entry.
        /// </summary>
        protected ClinicalSystem CreateClinicalSystem(string connectionString) {
            switch (AdapterType) {
                case AdapterType.Mock:
                    return new ClinicalSystem(MockFactory.CreateClinicalSystemAdapter(connectionString));
                case AdapterType.EmisWeb:
                    return new ClinicalSystem(new EmisAdapter.EmisWebAdapter(new EmisJsonConverter1(), connectionString));
                case AdapterType.InpsVision:
                    return new ClinicalSystem(new InpsVisionAdapter(connectionString));
                case AdapterType.TppSystmOne:
                    return new ClinicalSystem(new TppAdapter.TppSystmOneAdapter(connectionString));
                case AdapterType.Appointment:
                    return new ClinicalSystem(new AppointmentBookingAdapter(connectionString, null));
                default:
                    // Numeric adapter values outside the enum, accepted by the switcher's parsing,
                    // end up here.
                    throw new NotImplementedException($"Adapter type ({AdapterType}) not implemented");
            }
        }
    }
}
