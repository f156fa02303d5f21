using System;
using System.Runtime.Caching;

namespace Common
{
    /// <summary>
    /// Caches strings per organisation, so one user's replies for one organisation are never
    /// served for another. When Enabled is false nothing is stored or found.
    /// </summary>
    public static class StringCache
    {
        private static readonly MemoryCache Cache = new MemoryCache("StringCache");

        public static bool Enabled { get; set; } = true;

        public static string Get(string organisation, string key)
        {
            return Enabled ? Cache.Get(CacheKey(organisation, key)) as string : null;
        }

        public static void Add(string organisation, string key, string value, TimeSpan expiry)
        {
            if (!Enabled || value == null) return;
            Cache.Set(CacheKey(organisation, key), value, DateTimeOffset.Now.Add(expiry));
        }

        private static string CacheKey(string organisation, string key) => $"{organisation}|{key}";
    }
}
