using System;
using System.Collections.Specialized;
using System.Data.Common;

namespace Common
{
    /// <summary>
    /// The adapter's connection string settings. A request header named after a setting replaces
    /// that setting and resets the part of the adapter that depends on it.
    /// </summary>
    public class ConnectionSettings
    {
        private readonly DbConnectionStringBuilder _settings;
        private readonly Action _resetApi;
        private readonly Action _resetConverter;

        public ConnectionSettings(DbConnectionStringBuilder settings, Action resetApi, Action resetConverter, SystemType systemType = SystemType.Emis)
        {
            _settings = settings;
            _resetApi = resetApi;
            _resetConverter = resetConverter;
            SystemType = systemType;
        }

        public SystemType SystemType { get; }

        /// <summary>
        /// "3" or "STU3" in any case; anything else, or no setting, is FHIR1 (DSTU1).
        /// </summary>
        public bool IsStu3
        {
            get
            {
                var version = GetItem("FhirVersion");
                return version == "3" || string.Equals(version, "STU3", StringComparison.OrdinalIgnoreCase);
            }
        }

        public string PreferredCoding => GetItem("PreferredCoding");

        public string GetItem(string key)
        {
            return _settings.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        public void CheckHeaders(NameValueCollection headers)
        {
            if (headers == null) return;

            foreach (string key in headers.AllKeys)
            {
                if (key == null || !_settings.ContainsKey(key)) continue;

                var value = headers[key];
                if (value == GetItem(key)) continue;

                _settings[key] = value;
                var reset = string.Equals(key, "FhirVersion", StringComparison.OrdinalIgnoreCase) ? _resetConverter : _resetApi;
                reset?.Invoke();
            }
        }
    }
}
