/*
 * Holds one process-wide IAdapterFactory, an AdapterSwitcher by default, and forwards every call
 * to it. UseSwitcher replaces it for all later calls from any caller, and the field is swapped
 * without a lock.
 */
using com.mireto.pyrusium.contracts;

namespace com.mireto.pyrusconnect.edge {
    public sealed class SingletonClinical : IAdapterFactory {
        /// <summary>
        /// The static initialiser runs once per AppDomain, so the default switcher and its pools
        /// are shared by all callers.
        /// </summary>
        private static readonly SingletonClinical TheInstance = new SingletonClinical();
        private IAdapterFactory _switcher;

        private SingletonClinical() {
            _switcher = new AdapterSwitcher();
        }

        public void UseSwitcher(IAdapterFactory switcher) {
            _switcher = switcher;
        }

        public static SingletonClinical Instance => TheInstance;

        public IPlugin Add(string connectionString) {
            return _switcher.Add(connectionString);
        }

        public string Get(RequestParams requestParams) {
            return _switcher.Get(requestParams);
        }
        
        public string Post(RequestParams requestParams) {
            return _switcher.Post(requestParams);
        }

        public void Put(RequestParams requestParams) {
            _switcher.Put(requestParams);
        }

        public void Delete(RequestParams requestParams) {
            _switcher.Delete(requestParams);
        }

        public void Config(string configUrl) {
            _switcher.Config(configUrl);
        }
    }
}
