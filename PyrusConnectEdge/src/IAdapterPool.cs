/*
 * Request contract shared by the switcher, the singleton and the pools. Add resolves an adapter
 * for a connection string.
 */
using com.mireto.pyrusium.contracts;

namespace com.mireto.pyrusconnect.edge {
    public interface IAdapterPool {
        IPlugin Add(string connectionString);
        string Get(RequestParams requestParams);
        string Post(RequestParams requestParams);
        void Put(RequestParams requestParams);
        void Delete(RequestParams requestParams);
    }
}
