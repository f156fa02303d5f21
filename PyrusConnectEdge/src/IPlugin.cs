using System.Collections.Specialized;

namespace com.mireto.pyrusium.contracts {
    /// <summary>
    /// A clinical system as the facade sees it: FHIR REST requests with relative urls, answered
    /// with FHIR JSON.
    /// </summary>
    public interface IPlugin {
        string Name { get; }
        string Version { get; }
        string Get(string url, NameValueCollection headers);
        string Post(string url, string data, NameValueCollection headers);
        void Put(string url, string data, NameValueCollection headers);
        void Delete(string url, NameValueCollection headers);
    }
}
