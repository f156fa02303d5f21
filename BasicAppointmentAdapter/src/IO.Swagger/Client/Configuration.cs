using System.Collections.Generic;

namespace IO.Swagger.Client
{
    /// <summary>
    /// Basic credentials, and in ApiKey the api key headers (name to value, e.g. "x-api-key"), that
    /// DefaultApi sends with every request.
    /// </summary>
    public class Configuration
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public Dictionary<string, string> ApiKey { get; set; } = new Dictionary<string, string>();
    }
}
