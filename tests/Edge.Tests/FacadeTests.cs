/*
 * Checks the Facade entry point, the RequestParams argument reader and the two adapter pools by
 * what each call returns or throws. A Facade built with a default connection string answers
 * through the mock adapter. A call can pass its own connection string instead: after the URL, or
 * after the URL and body for posts. Some tests touch process-wide state: an environment variable,
 * the default culture, StringCache and MemoryCache.Default. The assembly-wide setting in
 * RoutingTests.cs keeps these tests from running in parallel.
 */
using System;
using System.Globalization;
using System.Runtime.Caching;
using System.Threading.Tasks;
using com.mireto.pyrusconnect.edge;
using Common;
using Xunit;

namespace Edge.Tests
{
    public class FacadeTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own Facade; its connection
        /// string is the fallback when a call passes none.
        /// </summary>
        private readonly Facade _facade = new Facade("adapter=Mock");

        [Fact]
        public async Task NameAndVersionComeFromTheAdapterOfTheConnectionString()
        {
            Assert.Equal("MockAdapter", await _facade.Name(null));
            // Name takes a bare connection string or an array whose first item is one; a numeric
            // adapter value, here 3, is expected to select an adapter too.
            Assert.Equal("InpsVisionAdapter", await _facade.Name("adapter=InpsVision"));
            Assert.Equal("TppSystmOneAdapter", await _facade.Name(new object[] { "adapter=3" }));
            Assert.Equal(typeof(Facade).Assembly.GetName().Version.ToString(), await _facade.Version(null));
        }

        [Fact]
        public async Task RequestsReachTheChosenAdapter()
        {
            Assert.Null(await _facade.Get(new object[] { "Patient/1" }));
            await Assert.ThrowsAsync<NotImplementedException>(() => _facade.Get(new object[] { "Location/1" }));
            await Assert.ThrowsAsync<NotImplementedException>(() => _facade.Put(new object[] { "Patient/1", "{}" }));
            // The connection string sits second for Get and third for Post, after the body;
            // adapters that cannot serve a request throw NotSupportedException naming their
            // system.
            var e = await Assert.ThrowsAsync<NotSupportedException>(() => _facade.Get(new object[] { "Patient/1", "adapter=InpsVision" }));
            Assert.Contains("INPS Vision", e.Message);
            e = await Assert.ThrowsAsync<NotSupportedException>(() => _facade.Post(new object[] { "Patient/1", "{}", "adapter=TppSystmOne" }));
            Assert.Contains("TPP SystmOne", e.Message);
            await Assert.ThrowsAsync<NotSupportedException>(() => _facade.Delete(new object[] { "Patient/1" }));
        }

        [Fact]
        public async Task TheAppointmentAdapterAnswersThroughTheBookingService()
        {
            // Binding to port 0 lets the operating system pick a free port; stopping the listener
            // at once frees that port for the booking server.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new BookingService.Server(port, "slots.json", "u", "p");
            server.Start();
            try
            {
                var slots = (string)await _facade.Get(new object[] { "Slot?schedule=1&date=2025-06-03", $"adapter=Appointment;Address=http://127.0.0.1:{port};user=u;password=p;FhirVersion=3" });
                Assert.Contains("\"id\":\"201\"", slots);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task TheEmisWebAdapterAnswersThroughEmPacc()
        {
            // EM_PACC_DATA names the practice data folder, and EndToEndTests shows that a thread
            // culture other than en-GB is refused, so both are set first.
            Environment.SetEnvironmentVariable("EM_PACC_DATA", System.IO.Path.GetFullPath("EmPacc"));
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-GB");
            try
            {
                var organisation = (string)await _facade.Get(new object[] { "Organization/5", "adapter=EmisWeb;OrgId=5;user=jcarter;password=Passw0rd;FhirVersion=3" });
                Assert.Contains("\"resourceType\":\"Organization\"", organisation);
                // With no adapter key, OrgId plus credentials is expected to select the EmisWeb
                // adapter.
                Assert.Equal("EmisWebAdapter", await _facade.Name("OrgId=5;user=jcarter;password=Passw0rd"));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public async Task BadConnectionStringsAndHeadersGiveArgumentException()
        {
            await Assert.ThrowsAsync<ArgumentException>(() => _facade.Name("adapter=Nothing"));
            await Assert.ThrowsAsync<ArgumentException>(() => _facade.Name("adapter"));
            await Assert.ThrowsAsync<ArgumentException>(() => _facade.Get(new object[] { "Patient/1", null, "not json" }));
        }

        [Fact]
        public async Task ConfigTurnsTheStringCacheOffAndOn()
        {
            // Config reads query-style settings with or without a leading path and question mark,
            // matching keys and values regardless of case; the test leaves the static cache switch
            // on.
            await _facade.Config("x?adapterCache=false");
            Assert.False(StringCache.Enabled);
            await _facade.Config("adaptercache=TRUE&adapterExpiry=0");
            Assert.True(StringCache.Enabled);
        }
    }

    public class RequestParamsTests
    {
        [Fact]
        public void CreateReadsUrlDataConnectionAndHeadersByPosition()
        {
            // For a Get the items are URL, connection string and header JSON, so Data stays null
            // and the header list becomes a lookup by key.
            var get = RequestParams.Create(new object[] { "u", "cs", "[{\"key\":\"FhirVersion\",\"value\":\"3\"}]" }, "default", false);
            Assert.Equal(("u", (string)null, "cs", "3"), (get.Url, get.Data, get.ConnectionString, get.Headers["FhirVersion"]));

            // For a Post the second item is the body, and the missing connection string falls back
            // to the default passed in, with no headers.
            var post = RequestParams.Create(new object[] { "u", "d" }, "default", true);
            Assert.Equal(("u", "d", "default", 0), (post.Url, post.Data, post.ConnectionString, post.Headers.Count));
        }

        [Fact]
        public void CreateRejectsMissingOrTooManyParameters()
        {
            Assert.Throws<ArgumentException>(() => RequestParams.Create(null, "cs", false));
            Assert.Throws<ArgumentException>(() => RequestParams.Create(new object[0], "cs", false));
            Assert.Throws<ArgumentException>(() => RequestParams.Create(new object[] { "1", "2", "3", "4", "5" }, "cs", true));
        }

        [Fact]
        public void HeadersSkipEmptyEntriesAndNeedValidJson()
        {
            // Only entries with a non-empty key and a value survive: of these three, the empty key
            // and the missing value are dropped, leaving just a.
            var headers = RequestParams.HeadersFromString("[{\"key\":\"a\",\"value\":\"1\"},{\"key\":\"\",\"value\":\"2\"},{\"key\":\"b\"}]");
            Assert.Equal(new[] { "a" }, headers.AllKeys);
            Assert.Empty(RequestParams.HeadersFromString("{\"key\":\"a\"}"));
            Assert.Empty(RequestParams.HeadersFromString(null));
            Assert.Throws<ArgumentException>(() => RequestParams.HeadersFromString("not json"));
        }
    }

    public class PoolTests
    {
        [Fact]
        public void ListKeepsOneAdapterPerConnectionStringAndDropsFailures()
        {
            var pool = ClinicalSystemList.Create(AdapterType.InpsVision);
            var first = pool.Add("adapter=InpsVision;user=a");
            Assert.Same(first, pool.Add("adapter=InpsVision;user=a"));
            Assert.NotSame(first, pool.Add("adapter=InpsVision;user=b"));

            // An undefined adapter type fails in Add, and the test expects nothing to be left
            // cached under that connection string.
            var failing = ClinicalSystemList.Create((AdapterType)99);
            Assert.Throws<InvalidOperationException>(() => failing.Add("adapter=99"));
            Assert.False(MemoryCache.Default.Contains("adapter=99"));
        }

        [Fact]
        public void SingleInstanceIsSharedUntilAnotherConnectionStringComes()
        {
            var pool = ClinicalSystemSingleInstance.Create(AdapterType.TppSystmOne);
            var first = pool.Add("adapter=TppSystmOne;user=a");
            Assert.Same(first, pool.Add("adapter=TppSystmOne;user=a"));
            var second = pool.Add("adapter=TppSystmOne;user=b");
            Assert.NotSame(first, second);
            // Returning to the first string builds a fresh adapter rather than reviving the first,
            // since only the latest one is held.
            Assert.NotSame(first, pool.Add("adapter=TppSystmOne;user=a"));
            Assert.Equal(1, ((ClinicalSystemSingleInstance)pool).Count);
        }
    }
}
