using System.Collections.Generic;

namespace IO.Swagger.Client
{
    /// <summary>
    /// Basic credentials, and in ApiKey the api key headers (name to value, e.g. "x-api-key"), that
    /// DefaultApi sends with every request; ApiKeyPrefix holds an optional prefix for a key's value.
    /// </summary>
    public class Configuration
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public Dictionary<string, string> ApiKey { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> ApiKeyPrefix { get; set; } = new Dictionary<string, string>();
    }
}
