/*
 * Runs each adapter job end to end through EmisWebAdapter, in both FHIR forms where the job has
 * them, against the EM_PACC code reading practice files from the folder named in EM_PACC_DATA.
 * Each test copies the Data/EmPacc files into a temporary folder before it starts and deletes that
 * folder in Dispose. Every test body runs through EnGb or InCulture, which set both thread
 * cultures and restore them afterwards. The Resources, Ids and Single helpers parse a returned
 * bundle in the form its version uses. Most tests compare ids, types or a few fields against the
 * copied data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Common;
using EmisAdapter.EmisFhir1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EmisAdapter.Tests
{
    /// <summary>
    /// Every EMIS job through EmisWebAdapter, built as the facade builds it, and the real Emis class
    /// against the EM_PACC stand-in reading its own copy of Data/EmPacc (session 501 on 15/01/2027
    /// with slot 1001 free and slot 1002 booked for patient 1).
    /// </summary>
    public class EndToEndTests : IDisposable
    {
        /// <summary>
        /// Shared by Adapter and UninitialisedAdapter; MissingCredentials passes other text in its
        /// place.
        /// </summary>
        private const string Credentials = "user=jcarter;password=Passw0rd";
        /// <summary>
        /// The text after the first dot is the GUID that names the attachment file under
        /// Attachments, as the Attachment test reads it.
        /// </summary>
        private const string BinaryId = "1.3F2504E0-4F89-41D3-9A0C-0305E82C3301";
        private const string SessionDate = "2027-01-15";
        private static readonly string SourceFolder = Path.Combine(AppContext.BaseDirectory, "Data", "EmPacc");
        /// <summary>
        /// A new GUID per instance, and xUnit makes one instance per test, so the folders never
        /// clash.
        /// </summary>
        private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "EmPacc" + Guid.NewGuid().ToString("N"));

        public EndToEndTests()
        {
            // The stand-in keeps one practice per folder for the process, so each test changes its own copy.
            foreach (var file in Directory.GetFiles(SourceFolder, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(_dataFolder, Path.GetRelativePath(SourceFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // This setting is process-wide, which relies on the assembly running its tests one at
            // a time.
            Environment.SetEnvironmentVariable("EM_PACC_DATA", _dataFolder);
            // StringCache.Enabled is static, and nothing here turns it back on.
            StringCache.Enabled = false;
        }

        public void Dispose() => Directory.Delete(_dataFolder, true);

        /// <summary>
        /// Every adapter gets a DSTU1 converter, yet the tests expect STU3 output when FhirVersion
        /// is 3, so the connection string is expected to decide the form.
        /// </summary>
        private static EmisWebAdapter Adapter(string version, string credentials = Credentials)
            => new EmisWebAdapter(new EmisJsonConverter1(), $"adapter=EmisWeb;Address=127.0.0.1;OrgId=5;{credentials};FhirVersion={version}");

        private static void InCulture(string culture, Action test)
        {
            var thread = Thread.CurrentThread;
            // Both cultures are saved and then restored in finally, so a failing assertion does
            // not leave the thread in the test culture.
            var (current, ui) = (thread.CurrentCulture, thread.CurrentUICulture);
            thread.CurrentCulture = thread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                test();
            }
            finally
            {
                thread.CurrentCulture = current;
                thread.CurrentUICulture = ui;
            }
        }

        private static void EnGb(Action test) => InCulture("en-GB", test);

        /// <summary>
        /// The resources of a bundle in the version's form: DSTU1 entries hold content, STU3 entries a resource.
        /// </summary>
        private static List<JObject> Resources(string version, string bundle)
        {
            // DateParseHandling.None keeps date strings as written, which the StartsWith check on
            // a slot end relies on.
            var json = JsonConvert.DeserializeObject<JObject>(bundle, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            Assert.Equal("Bundle", (string)json["resourceType"]);
            // A bundle with no entry property yields an empty list instead of throwing.
            return json["entry"]?.Select(e => (JObject)e[version == "1" ? "content" : "resource"]).ToList() ?? new List<JObject>();
        }

        private static List<string> Ids(string version, string bundle, string type = null)
            => Resources(version, bundle).Where(r => type == null || (string)r["resourceType"] == type).Select(r => (string)r["id"]).ToList();

        /// <summary>
        /// Assert.Single fails unless exactly one resource has the type, and returns that one.
        /// </summary>
        private static JObject Single(string version, string bundle, string type)
            => Assert.Single(Resources(version, bundle), r => (string)r["resourceType"] == type);

        /// <summary>
        /// DSTU1 names the server statement Conformance and STU3 names it CapabilityStatement, so
        /// the resource type alone shows which version was served.
        /// </summary>
        [Theory, InlineData("1", "Conformance"), InlineData("3", "CapabilityStatement")]
        public void Metadata_IsTheConformanceOfTheVersion(string version, string type) => EnGb(()
            => Assert.Equal(type, (string)JObject.Parse(Adapter(version).Metadata)["resourceType"]));

        [Theory, InlineData("1"), InlineData("3")]
        public void CurrentSession_HoldsUserOrganisationAndCurrentPatient(string version) => EnGb(() =>
        {
            // CurrentSession is one bundle holding the logged-on practitioner, the organisation
            // from OrgId and the current patient.
            var session = Adapter(version).CurrentSession;

            Assert.Equal(new[] { "101" }, Ids(version, session, "Practitioner"));
            Assert.Equal(new[] { "5" }, Ids(version, session, "Organization"));
            Assert.Equal(new[] { "1" }, Ids(version, session, "Patient"));
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void Organisation_IsTheLoggedOnOne(string version) => EnGb(() =>
        {
            var organisation = JObject.Parse(Adapter(version).GetOrganisation("5"));

            Assert.Equal("5", (string)organisation["id"]);
            Assert.Equal("Riverside Medical Practice", (string)organisation["name"]);
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void Practitioner_IsTheCurrentUser(string version) => EnGb(() =>
        {
            var practitioner = JObject.Parse(Adapter(version).GetUser("101"));

            Assert.Equal("Practitioner", (string)practitioner["resourceType"]);
            Assert.Equal("G1234567", (string)practitioner.SelectToken("identifier[0].value"));
            Assert.Contains("Carter", practitioner["name"].ToString());
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void Location_HeldByARecordReadBefore(string version) => EnGb(() =>
        {
            var adapter = Adapter(version);
            // The record is read first because the test expects GetLocation to answer from
            // locations learned while reading it.
            adapter.GetPatientRecord("1");

            var location = JObject.Parse(adapter.GetLocation("1"));

            Assert.Equal("Location", (string)location["resourceType"]);
            Assert.Equal("Main Surgery", (string)location["name"]);
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void FindPatient_ByNhsNumber(string version) => EnGb(()
            => Assert.Equal(new[] { "1" }, Ids(version, Adapter(version).FindPatientByIdentifier("9434765919"))));

        /// <summary>
        /// Two patients share this birth date in the copied data.
        /// </summary>
        [Theory, InlineData("1"), InlineData("3")]
        public void FindPatient_ByBirthDate(string version) => EnGb(()
            => Assert.Equal(new[] { "1", "2" }, Ids(version, Adapter(version).FindPatientByBirthDate("1980-03-07"))));

        [Theory, InlineData("1"), InlineData("3")]
        public void FindPatient_ByName(string version) => EnGb(()
            => Assert.Equal(new[] { "2" }, Ids(version, Adapter(version).FindPatientByName("Green", "Tom"))));

        [Theory, InlineData("1"), InlineData("3")]
        public void PatientDemographics_GivesThePatientWithAddress(string version) => EnGb(() =>
        {
            // Demographics come back as a bundle, so Single picks out its one Patient.
            var patient = Single(version, Adapter(version).GetPatientDemographics("1"), "Patient");

            Assert.Equal("9434765919", (string)patient.SelectToken("identifier[0].value"));
            Assert.Equal("Leeds", (string)patient.SelectToken("address[0].city"));
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void PatientRecord_ConvertsTheRecordAndWithAddressFixTakesTheDemographicsAddress(string version) => EnGb(() =>
        {
            var adapter = Adapter(version);
            var record = adapter.GetPatientRecord("1");

            var types = Resources(version, record).Select(r => (string)r["resourceType"]).ToList();
            Assert.Contains("Encounter", types);
            Assert.Contains("Observation", types);
            Assert.Contains(version == "1" ? "MedicationPrescription" : "MedicationRequest", types);
            Assert.Contains("DocumentReference", types);
            // Without AddressFix the record's Patient carries no address; setting the flag on the
            // same adapter makes the next record read take the demographics address.
            Assert.Null(Single(version, record, "Patient")["address"]);

            adapter.AddressFix = true;
            var patient = Single(version, adapter.GetPatientRecord("1"), "Patient");

            Assert.Equal("Leeds", (string)patient.SelectToken("address[0].city"));
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void Attachment_IsTheBinaryTheRecordPointsAt(string version) => EnGb(() =>
        {
            var adapter = Adapter(version);
            var document = Single(version, adapter.GetPatientRecord("1"), "DocumentReference");
            // DSTU1 puts the binary link in location; STU3 puts it in the url of the first content
            // attachment.
            var url = (string)(version == "1" ? document["location"] : document.SelectToken("content[0].attachment.url"));
            Assert.Equal("Binary/" + BinaryId, url);

            // The Binary resource holds the file bytes base64-encoded in content, compared byte
            // for byte with the copied attachment.
            var binary = JObject.Parse(adapter.GetAttachment(url.Substring("Binary/".Length)));

            Assert.Equal("Binary", (string)binary["resourceType"]);
            var expected = File.ReadAllBytes(Path.Combine(_dataFolder, "Attachments", "3F2504E0-4F89-41D3-9A0C-0305E82C3301.txt"));
            Assert.Equal(expected, Convert.FromBase64String((string)binary["content"]));
            // An id whose GUID has no file is refused with ArgumentException.
            var e = Assert.Throws<ArgumentException>(() => adapter.GetAttachment("1.0C1A2B3D-0000-4000-8000-000000000000"));
            Assert.Contains("The provided identifier was not found", e.Message);
        });

        /// <summary>
        /// DSTU1 entries carry no request method, so version 1 is tested only without an operation.
        /// </summary>
        [Theory, InlineData("1", null), InlineData("3", null), InlineData("3", "PUT")]
        public void AddToPatientRecord_FilesTheConsultationAsEmisXml(string version, string operation) => EnGb(() =>
        {
            var letter = Convert.ToBase64String(Encoding.UTF8.GetBytes("Referral letter"));
            var encounter = "{\"resourceType\":\"Encounter\",\"id\":\"e1\",\"status\":\"finished\",\"subject\":{\"reference\":\"Patient/1\"},"
                            + "\"period\":{\"start\":\"2026-12-12T10:00:00+00:00\",\"end\":\"2026-12-12T10:10:00+00:00\"}}";
            // Local builder for a coded condition in the version's field names: dateAsserted and
            // notes in DSTU1, assertedDate and a note list in STU3.
            string Condition(string id, string note) => "{\"resourceType\":\"Condition\",\"id\":\"" + id + "\",\"subject\":{\"reference\":\"Patient/1\"},"
                            + (version == "1" ? $"\"dateAsserted\":\"2026-12-12\",\"notes\":\"{note}\"," : $"\"assertedDate\":\"2026-12-12\",\"note\":[{{\"text\":\"{note}\"}}],")
                            + "\"code\":{\"coding\":[{\"system\":\"http://read.info/readv2\",\"code\":\"173A.\",\"display\":\"Exercise induced asthma\"}]}}";
            // The DSTU1 document points at a Binary entry added below, while the STU3 one holds
            // the letter inline as base64 data.
            var document = "{\"resourceType\":\"DocumentReference\",\"id\":\"d1\",\"type\":{\"text\":\"Letter\"},"
                           + (version == "1" ? "\"masterIdentifier\":{\"label\":\"letter.txt\"},\"location\":\"Binary/b1\"}" : $"\"masterIdentifier\":{{\"value\":\"letter.txt\"}},\"content\":[{{\"attachment\":{{\"data\":\"{letter}\"}}}}]}}");
            // With the PUT operation only the entries whose request is PUT are filed.
            string Entry(string type, string id, string resource, string method) => version == "1"
                ? $"{{\"id\":\"{type}/{id}\",\"content\":{resource}}}"
                : $"{{\"resource\":{resource},\"request\":{{\"method\":\"{method}\",\"url\":\"{type}\"}}}}";
            var entries = new[]
            {
                Entry("Encounter", "e1", encounter, "PUT"), Entry("Condition", "c1", Condition("c1", "Wheeze at night"), "PUT"),
                Entry("Condition", "c2", Condition("c2", "Cough at night"), "POST"), Entry("DocumentReference", "d1", document, "PUT"),
                version == "1" ? Entry("Binary", "b1", $"{{\"resourceType\":\"Binary\",\"id\":\"b1\",\"contentType\":\"text/plain\",\"content\":\"{letter}\"}}", null) : null
            };
            // The null slot drops the Binary entry for STU3.
            var bundle = "{\"resourceType\":\"Bundle\",\"entry\":[" + string.Join(",", entries.Where(e => e != null)) + "]}";

            Adapter(version).AddToPatientRecord("1", bundle, operation);

            var filed = Path.Combine(_dataFolder, "Filed");
            // Filed XML lands in the Filed folder, in a file whose name starts with the patient id
            // and an underscore; exactly one such file is expected.
            var xml = File.ReadAllText(Assert.Single(Directory.GetFiles(filed, "1_*.xml")));
            Assert.Contains("<Consultation>", xml);
            Assert.Contains("Wheeze at night", xml);
            Assert.Contains("173A", xml);
            // The POST condition is filed only when no operation is given.
            Assert.Equal(operation == null, xml.Contains("Cough at night"));
            XNamespace emis = "http://www.e-mis.com/emisopen/MedicalRecord";
            // The attachment Address is a path relative to the Filed folder and holds the letter
            // text; the test expects no copy left in MireToTempFolder.
            var address = (string)XElement.Parse(xml).Descendants(emis + "Attachment").Single().Element(emis + "Address");
            Assert.Equal("Referral letter", File.ReadAllText(Path.Combine(filed, address)));
            Assert.False(File.Exists(Path.Combine(FileUtils.MireToTempFolder, address)));
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void ValueSet_SlotTypeListsTheBookableTypes(string version) => EnGb(() =>
        {
            var valueSet = Adapter(version).GetValueSet("slotType");

            // The JSONPath $..concept[*].code finds the codes at any depth, so the same query
            // works for both versions.
            var codes = JObject.Parse(valueSet).SelectTokens("$..concept[*].code").Select(c => (string)c).ToList();
            Assert.Equal(new[] { "1", "2" }, codes);
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void Schedule_ForADateHoldsItsSessions(string version) => EnGb(() =>
        {
            var schedule = Adapter(version).GetSchedule(SessionDate);

            Assert.Equal(new[] { "501" }, Ids(version, schedule, "Schedule"));
            Assert.Contains("Morning Surgery with Dr Jane Carter at Main Surgery", schedule);
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void Slot_ForAScheduleWithADateAndFromTheCachedSessions(string version) => EnGb(() =>
        {
            var adapter = Adapter(version);
            // GetSchedule is called first so that GetSlot with a null date can use the sessions it
            // cached; the cached and the dated answers must match exactly.
            adapter.GetSchedule(SessionDate);
            var cached = adapter.GetSlot("501", null);
            var dated = adapter.GetSlot("501", SessionDate);

            Assert.Equal(new[] { "1001", "1002" }, Ids(version, dated, "Slot"));
            var slots = Resources(version, dated);
            // Slot status uses freeBusyType with upper-case values in DSTU1, and status with
            // lower-case values in STU3.
            Assert.Equal(version == "1" ? new[] { "FREE", "BUSY" } : new[] { "free", "busy" }, slots.Select(s => (string)s[version == "1" ? "freeBusyType" : "status"]));
            // The end is compared as a prefix, leaving any fraction or offset after it unchecked.
            Assert.StartsWith("2027-01-15T09:20:00", (string)slots[1]["end"]);
            Assert.Equal(dated, cached);
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void Appointment_ForAScheduleWithADateAndFromTheCachedSessions(string version) => EnGb(() =>
        {
            var adapter = Adapter(version);
            adapter.GetSchedule(SessionDate);
            var cached = adapter.GetAppointment("501", null);
            var dated = adapter.GetAppointment("501", SessionDate);

            // Only the booked slot 1002 is an appointment.
            var appointment = Single(version, dated, "Appointment");
            Assert.Equal("1002", (string)appointment["id"]);
            Assert.Equal("booked", (string)appointment["status"]);
            Assert.Equal(dated, cached);
        });

        [Theory, InlineData("1", true), InlineData("3", true), InlineData("1", false)]
        public void PatientAppointments_AreTheSlotsBookedForThePatient(string version, bool holders) => EnGb(() =>
        {
            if (!holders)
            {
                // Removing every HolderList from the copied session file leaves the appointment
                // with one participant instead of two, so the holder accounts for the second
                // participant.
                var sessions = XElement.Load(Path.Combine(_dataFolder, "AppointmentSessions.xml"));
                sessions.Descendants("HolderList").Remove();
                sessions.Save(Path.Combine(_dataFolder, "AppointmentSessions.xml"));
            }
            // This call takes its date range as day/month/year text, unlike the ISO dates the
            // other calls use.
            var appointments = Adapter(version).DoGetAppointmentsForPatient("1", "01/01/2027", "31/01/2027");

            var appointment = Single(version, appointments, "Appointment");
            Assert.Equal("1002", (string)appointment.SelectToken("identifier[0].value"));
            Assert.Equal(holders ? 2 : 1, appointment["participant"].Count());
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void PostSlot_ChangesTheSlotType(string version) => EnGb(() =>
        {
            var type = "{\"coding\":[{\"code\":\"2\"}],\"text\":\"Asthma review\"}";
            // The slot is named by identifier value; the new type goes in type for DSTU1 and in a
            // serviceType list for STU3.
            var slot = "{\"resourceType\":\"Slot\",\"identifier\":[{\"value\":\"1001\"}],"
                       + (version == "1" ? $"\"type\":{type}}}" : $"\"serviceType\":[{type}]}}");
            var adapter = Adapter(version);

            ((IAppointmentAdapter2)adapter).PostSlot(slot, null);

            var slots = Resources(version, adapter.GetSlot("501", SessionDate));
            var changed = slots.Single(s => (string)s["id"] == "1001");
            Assert.Equal("2", (string)changed.SelectToken("$..coding[0].code"));
            Assert.Equal("Asthma review", (string)changed.SelectToken("$..coding[0].display"));
            // The other slot keeps its earlier type code.
            Assert.Equal("1", (string)slots.Single(s => (string)s["id"] == "1002").SelectToken("$..coding[0].code"));
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void PostAppointment_BooksWithLocationHeaderAndCancels(string version) => EnGb(() =>
        {
            // Builds an appointment in the version's shape: DSTU1 refers to the slot and the
            // patient by reference, STU3 by identifier, and reason is a list only in STU3.
            string Appointment(string status, string slot) => "{\"resourceType\":\"Appointment\",\"status\":\"" + status + "\","
                + (version == "1" ? $"\"slot\":[{{\"reference\":\"Slot/{slot}\"}}],\"reason\":{{\"text\":\"Wheeze\"}}," : $"\"slot\":[{{\"identifier\":{{\"value\":\"{slot}\"}}}}],\"reason\":[{{\"text\":\"Wheeze\"}}],")
                + "\"participant\":[{\"type\":[{\"coding\":[{\"code\":\"ATND\"}]}],\"actor\":"
                + (version == "1" ? "{\"reference\":\"Patient/1\"}" : "{\"identifier\":{\"value\":\"1\"}}") + "}]}";
            var adapter = (IAppointmentAdapter2)Adapter(version);
            var headers = new NameValueCollection();

            var booked = adapter.PostAppointment(Appointment("booked", "1001"), headers);
            var cancelled = adapter.PostAppointment(Appointment("cancelled", "1002"), new NameValueCollection());

            Assert.Equal("Appointment", (string)JObject.Parse(booked)["resourceType"]);
            // Booking fills the Location header of the collection passed in with the booked slot's
            // history path; the cancel call gets its own collection.
            Assert.Equal("/Appointment/1001/_history/0", headers["Location"]);
            Assert.Null(cancelled);
            // After booking 1001 and cancelling 1002, the session holds one appointment, 1001,
            // with the booked reason.
            var appointment = Single(version, adapter.GetAppointment("501", SessionDate, null), "Appointment");
            Assert.Equal("1001", (string)appointment["id"]);
            Assert.Contains("Wheeze", appointment["reason"].ToString());
        });

        [Theory, InlineData("1"), InlineData("3")]
        public void ChangedPatients_DemographicsFeedAndRecordFeed(string version) => EnGb(() =>
        {
            var adapter = (IClinicalSystemAdapter2)Adapter(version);

            // With summary true the demographics changes answer, and with false the record changes
            // do; the copied data gives a different patient for each.
            Assert.Equal(new[] { "2" }, Ids(version, adapter.GetChangedPatients("2026-12-01", true, null)));
            Assert.Equal(new[] { "1" }, Ids(version, adapter.GetChangedPatients("2026-12-01", false, null)));
        });

        [Fact]
        public void MissingCredentials_AreRefused() => EnGb(() =>
        {
            // A connection string without user and password fails when the session is first used.
            var e = Assert.Throws<InvalidOperationException>(() => Adapter("3", "Description=none").CurrentSession);
            Assert.Contains("user credentials required", e.Message);
        });

        /// <summary>
        /// An adapter whose initialisation never reaches Initialized, so logon is skipped.
        /// </summary>
        private sealed class UninitialisedAdapter : EmisAdapterCommon
        {
            public UninitialisedAdapter() : base(new EmisJsonConverter1(), "adapter=EmisWeb;" + Credentials) { }

            protected override void Initialise() { }
        }

        [Fact]
        public void SkippedLogon_IsRefused() => EnGb(() =>
        {
            var e = Assert.Throws<ApplicationException>(() => new UninitialisedAdapter().CurrentSession);
            // The base class refuses use before logon with exactly this message.
            Assert.Equal("API not logged on", e.Message);
        });

        [Fact]
        public void ThreadCultureOtherThanEnGb_IsRefused() => InCulture("en-US", () =>
        {
            // ThrowsAny is used because only the message, which must name en-GB, is pinned, not
            // the exception type.
            var e = Assert.ThrowsAny<Exception>(() => Adapter("3").CurrentSession);
            Assert.Contains("en-GB", e.Message);
        });

        [Fact]
        public void ExpiredSession_IsLoggedOnAgainOnce() => EnGb(() =>
        {
            var adapter = Adapter("3");
            adapter.GetPatientDemographics("1");
            // Expiring every session makes the adapter's next call meet an expired one; the call
            // is still expected to return the patient.
            EM_PACC.PatientAccess.ExpireSessions();

            Assert.Equal("1", (string)Single("3", adapter.GetPatientDemographics("1"), "Patient")["id"]);
        });

        [Fact]
        public void OrganisationOtherThanTheSessions_IsRefused() => EnGb(()
            => Assert.Throws<ArgumentException>(() => Adapter("3").GetOrganisation("6")));

        [Fact]
        public void PatientIdThatIsNotAPositiveNumber_IsRefused() => EnGb(() =>
        {
            var adapter = Adapter("3");
            // Zero, a negative number and non-numeric text are all refused.
            foreach (var id in new[] { "0", "-1", "abc" })
            {
                Assert.Throws<ArgumentException>(() => adapter.GetPatientDemographics(id));
            }
        });
    }
}
