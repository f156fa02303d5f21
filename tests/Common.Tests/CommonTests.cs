/*
 * Checks StringCache, a static cache keyed by organisation and name with a lifetime per entry and
 * a global Enabled switch, and ConnectionSettings, which reads items from a connection string and
 * changes them when request headers differ. CheckHeaders calls the reset delegate tied to the
 * setting that changed.
 */
using System;
using System.Collections.Specialized;
using System.Data.Common;
using System.Threading;
using Common;
using Xunit;

namespace Common.Tests
{
    public class StringCacheTests
    {
        [Fact]
        public void CachesPerOrganisationUntilExpiryAndOnlyWhenEnabled()
        {
            // StringCache is static, and this test changes Enabled for every user of it, so the
            // whole sequence runs under one lock on the type.
            lock (typeof(StringCache))
            {
                StringCache.Enabled = true;
                StringCache.Add("org1", "user", "<u1/>", TimeSpan.FromMinutes(5));
                Assert.Equal("<u1/>", StringCache.Get("org1", "user"));
                Assert.Null(StringCache.Get("org2", "user"));

                StringCache.Add("org1", "short", "x", TimeSpan.FromMilliseconds(50));
                // The sleep runs well past the 50 ms lifetime, so the entry must have expired by
                // the time Get runs.
                Thread.Sleep(1200);
                Assert.Null(StringCache.Get("org1", "short"));

                StringCache.Enabled = false;
                Assert.Null(StringCache.Get("org1", "user"));
                // Add does nothing while the cache is off, which is why "other" is still missing
                // after Enabled turns back on.
                StringCache.Add("org1", "other", "y", TimeSpan.FromMinutes(5));
                StringCache.Enabled = true;
                Assert.Null(StringCache.Get("org1", "other"));
            }
        }
    }

    public class ConnectionSettingsTests
    {
        private static ConnectionSettings Create(string connectionString, Action resetApi = null, Action resetConverter = null)
        {
            return new ConnectionSettings(new DbConnectionStringBuilder { ConnectionString = connectionString }, resetApi, resetConverter);
        }

        [Theory]
        [InlineData("FhirVersion=3", true)]
        [InlineData("fhirversion=stu3", true)]
        [InlineData("FhirVersion=1", false)]
        public void IsStu3ForVersion3Only(string connectionString, bool expected)
        {
            Assert.Equal(expected, Create(connectionString).IsStu3);
        }

        [Fact]
        public void GetItemIgnoresCaseAndGivesNullWhenMissing()
        {
            var settings = Create("User=u1;PreferredCoding=SNOMED");
            Assert.Equal("u1", settings.GetItem("user"));
            Assert.Equal("SNOMED", settings.PreferredCoding);
            Assert.Null(settings.GetItem("password"));
        }

        [Fact]
        public void CheckHeadersUpdatesKnownSettingsAndCallsTheMatchingReset()
        {
            var apiResets = 0;
            var converterResets = 0;
            var settings = Create("FhirVersion=1;OrgId=5", () => apiResets++, () => converterResets++);

            // Null headers, a header whose value matches the current setting and a header the
            // settings do not know must not call either reset.
            settings.CheckHeaders(null);
            settings.CheckHeaders(new NameValueCollection { { "OrgId", "5" }, { "Accept", "x" } });
            Assert.Equal(0, apiResets + converterResets);

            // Changing FhirVersion calls only the converter reset.
            settings.CheckHeaders(new NameValueCollection { { "fhirversion", "3" } });
            Assert.True(settings.IsStu3);
            Assert.Equal(1, converterResets);

            // Changing OrgId stores the new value and calls only the api reset.
            settings.CheckHeaders(new NameValueCollection { { "OrgId", "6" } });
            Assert.Equal("6", settings.GetItem("OrgId"));
            Assert.Equal(1, apiResets);
            Assert.Equal(1, converterResets);
        }
    }
}
