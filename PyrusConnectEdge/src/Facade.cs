/*
 * Entry points that take loosely typed input, turn it into a connection string or RequestParams,
 * and run the call on the process-wide SingletonClinical through Task.Factory.StartNew. When the
 * input gives no connection string, the default from construction is used. Because the methods are
 * async, argument errors from unpacking surface as a faulted task, just as adapter errors do. Put,
 * Delete and Config complete with null.
 */
using System.Threading.Tasks;

namespace com.mireto.pyrusconnect.edge {
    public class Facade {
        private readonly string _defaultConnectionString;

        public Facade() {
        }

        public Facade(string connectionString) {
            _defaultConnectionString = connectionString;
        }

        /// <summary>
        /// Swaps the switcher on the shared singleton, so the change affects every Facade in the
        /// process, including ones built earlier.
        /// </summary>
        public Facade(IAdapterFactory switcher, string connectionString = null) : this(connectionString) {
            SingletonClinical.Instance.UseSwitcher(switcher);
        }

        public async Task<object> Name(object input) {
            var connectionString = RequestParams.AsSingleString(input) ?? _defaultConnectionString;
            // Name and Version go through Add, which builds and stores an adapter for the
            // connection string if none is held yet.
            return await Task.Factory.StartNew(() => SingletonClinical.Instance.Add(connectionString).Name);
        }

        public async Task<object> Version(object input) {
            var connectionString = RequestParams.AsSingleString(input) ?? _defaultConnectionString;
            return await Task.Factory.StartNew(() => SingletonClinical.Instance.Add(connectionString).Version);
        }

        public async Task<object> Get(object input) {
            var taskParams = RequestParams.Create(input, _defaultConnectionString, false);
            return await Task.Factory.StartNew(() => SingletonClinical.Instance.Get(taskParams));
        }

        public async Task<object> Post(object input) {
            var taskParams = RequestParams.Create(input, _defaultConnectionString, true);
            return await Task.Factory.StartNew(() => SingletonClinical.Instance.Post(taskParams));
        }

        public async Task<object> Put(object input) {
            var taskParams = RequestParams.Create(input, _defaultConnectionString, true);
            return await Task.Factory.StartNew<string>(() => {
                SingletonClinical.Instance.Put(taskParams);
                return null;
            });
        }

        public async Task<object> Delete(object input) {
            var taskParams = RequestParams.Create(input, _defaultConnectionString, false);
            return await Task.Factory.StartNew<string>(() => {
                SingletonClinical.Instance.Delete(taskParams);
                return null;
            });
        }

        public async Task<object> Config(object input) {
            // No default applies here, so input without a string passes null to Config.
            var configUrl = RequestParams.AsSingleString(input);
            return await Task.Factory.StartNew<string>(() => {
                SingletonClinical.Instance.Config(configUrl);
                return null;
            });
        }
    }
}
