/*
 * Runs an AppointmentBookingAdapter against a booking service server that the fixture starts once
 * on a local port, and checks patient lookup, schedules, slots, and appointment booking and
 * cancelling under FhirVersion 1 and 3. Every test builds its adapter through the fixture, so all
 * of them talk to the same server and see the appointments that earlier tests stored. Test
 * parallelization is turned off for the whole assembly, so no two tests book or cancel on that
 * shared server at once. The helpers reparse adapter output with date parsing off, so timestamps
 * are compared exactly as the adapter wrote them.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BasicAppointmentAdapter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BasicAppointmentAdapter.Tests
{
    /// <summary>
    /// The booking service stand-in on a free 127.0.0.1 port, with credentials and an api key.
    /// </summary>
    public sealed class BookingServiceFixture : IDisposable
    {
        public BookingServiceFixture()
        {
            // Listening on port 0 makes the OS pick a free port; the listener is stopped at once
            // so the server can bind that number itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The "u", "p" and "k" credentials must match the user, password and Key items that
            // Adapter puts in its connection string.
            Server = new BookingService.Server(port, "slots.json", "u", "p", "k");
            Server.Start();
            Address = $"http://127.0.0.1:{port}";
        }

        public BookingService.Server Server { get; }
        public string Address { get; }

        /// <summary>
        /// Description and Controller feed what the tests look for later: "Clinic A" in the
        /// schedule and "C1" in the slot meta extensions.
        /// </summary>
        public AppointmentBookingAdapter Adapter(string fhirVersion) =>
            new AppointmentBookingAdapter($"adapter=Appointment;Address={Address};user=u;password=p;Key=k;Description=Clinic A;Controller=C1;FhirVersion={fhirVersion}", null);

        public void Dispose() => Server.Stop();
    }

    public class BookingAdapterTests : IClassFixture<BookingServiceFixture>
    {
        private const string NhsNumberSystem = "http://www.datadictionary.nhs.uk/data_dictionary/attributes/n/nhs/nhs_number_de.asp";
        private readonly BookingServiceFixture _service;

        public BookingAdapterTests(BookingServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// DateParseHandling.None keeps timestamps as strings, so a slot end such as
        /// "2025-06-03T09:10:00..." can be cut with Substring rather than being turned into a
        /// DateTime.
        /// </summary>
        private static JObject Parse(string json) => JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        /// <summary>
        /// A bundle with no "entry" member gives an empty array, so Assert.Empty can check searches
        /// that find nothing.
        /// </summary>
        private static JArray Entries(string bundle) => (JArray)Parse(bundle)["entry"] ?? new JArray();

        /// <summary>
        /// Tries "content" first and then "resource", so the same assertions read entries from
        /// bundles of both FHIR versions.
        /// </summary>
        private static JToken Resource(JToken entry) => entry["content"] ?? entry["resource"];

        [Theory]
        [InlineData("1")]
        [InlineData("3")]
        public void FindPatientByIdentifierGivesOnePatientWithTheNhsNumber(string version)
        {
            var adapter = _service.Adapter(version);
            // Single also asserts that the search found exactly one entry.
            var patient = Resource(Entries(adapter.FindPatientByIdentifier("9434765919")).Single());
            Assert.Equal("Patient", (string)patient["resourceType"]);
            Assert.Equal("9434765919", (string)patient["id"]);
            Assert.Contains(patient["identifier"], i => (string)i["value"] == "9434765919");
            // An empty identifier must give a bundle with no entries, not an error.
            Assert.Empty(Entries(adapter.FindPatientByIdentifier("")));
        }

        [Theory]
        [InlineData("1", "Bundle")]
        [InlineData("3", "Bundle")]
        public void ScheduleForADateIsTheDefaultSchedule(string version, string resourceType)
        {
            var adapter = _service.Adapter(version);
            var json = Parse(adapter.GetSchedule("2025-06-02"));
            Assert.Equal(resourceType, (string)json["resourceType"]);
            // The bundle is turned back into text because Entries takes a string.
            var schedule = Resource(Entries(json.ToString()).Single());
            Assert.Equal("Schedule", (string)schedule["resourceType"]);
            Assert.Equal("1", (string)schedule["id"]);
            Assert.Contains("Clinic A", schedule.ToString());
            Assert.Empty(Entries(adapter.GetSchedule("")));
            // No appointments are expected for schedule "1" on this date.
            Assert.Empty(Entries(adapter.GetAppointment("1", "2025-06-02")));
        }

        [Fact]
        public void Fhir1SlotsCarryTheDataControllerAndProcessors()
        {
            var slots = Entries(_service.Adapter("1").GetSlot("1", "2025-06-03")).Select(Resource).ToList();
            Assert.Equal(new[] { "201", "202" }, slots.Select(s => (string)s["id"]));
            Assert.Equal("FREE", (string)slots[0]["freeBusyType"]);
            // Only the first 19 characters are compared, so whatever offset or fraction follows
            // the seconds does not matter.
            Assert.Equal("2025-06-03T09:10:00", ((string)slots[0]["end"]).Substring(0, 19));
            var extensions = (JArray)slots[1]["meta"]["extension"];
            Assert.Equal("C1", (string)extensions[0]["valueReference"]["identifier"]["value"]);
            // The second meta extension nests one extension per processor, each holding a
            // valueReference with an identifier.
            Assert.Equal(new[] { "GP-ONLINE", "NHS111" }, extensions[1]["extension"].Select(e => (string)e["valueReference"]["identifier"]["value"]));
            // A date with no slots in the service's data gives an empty bundle.
            Assert.Empty(Entries(_service.Adapter("1").GetSlot("1", "2030-01-01")));
        }

        [Fact]
        public void Stu3SlotsCarryTheDataControllerAndProcessors()
        {
            var slots = Entries(_service.Adapter("3").GetSlot("1", "2025-06-03")).Select(Resource).ToList();
            Assert.Equal(new[] { "201", "202" }, slots.Select(s => (string)s["id"]));
            Assert.Equal("free", (string)slots[0]["status"]);
            Assert.Equal("Nurse", (string)slots[1]["serviceType"][0]["coding"][0]["code"]);
            var extensions = (JArray)slots[1]["meta"]["extension"];
            Assert.Equal("C1", (string)extensions[0]["valueReference"]["identifier"]["value"]);
            // Only the number of nested processor extensions is checked for STU3, not their
            // values.
            Assert.Equal(2, extensions[1]["extension"].Count());
            Assert.Empty(Entries(_service.Adapter("3").GetSlot("1", "")));
        }

        /// <summary>
        /// Builds a version 1 appointment whose actor points at the contained patient by "#p1",
        /// whose slot is a "Slot/{id}" reference and whose identifier value is "1". Passing
        /// attender false turns the participant type from "ATND" into "REF".
        /// </summary>
        private static string Fhir1Appointment(string slotId, string status, bool attender = true) => new JObject
        {
            ["resourceType"] = "Appointment",
            ["status"] = status,
            ["identifier"] = new JArray(new JObject { ["system"] = "http://appointments.example/appointmentId", ["value"] = "1" }),
            ["reason"] = new JObject { ["text"] = "Cough" },
            ["start"] = "2025-06-02T09:10:00+00:00",
            ["slot"] = new JArray(new JObject { ["reference"] = $"Slot/{slotId}" }),
            ["contained"] = new JArray(new JObject
            {
                ["resourceType"] = "Patient", ["id"] = "p1",
                ["name"] = new JArray(new JObject { ["family"] = new JArray("Lee"), ["given"] = new JArray("Ann") }),
                ["identifier"] = new JArray(new JObject { ["system"] = NhsNumberSystem, ["value"] = "9434765919" })
            }),
            ["participant"] = new JArray(new JObject
            {
                ["type"] = new JArray(new JObject { ["coding"] = new JArray(new JObject { ["code"] = attender ? "ATND" : "REF" }) }),
                ["actor"] = new JObject { ["reference"] = "#p1" }
            })
        }.ToString();

        /// <summary>
        /// Builds an STU3 appointment in which reason is an array, the slot is given by identifier
        /// value and the actor by an NHS number identifier, not by a contained reference.
        /// </summary>
        private static string Stu3Appointment(string slotId, string status, bool attender = true) => new JObject
        {
            ["resourceType"] = "Appointment",
            ["status"] = status,
            ["reason"] = new JArray(new JObject { ["text"] = "Cough" }),
            ["start"] = "2025-06-03T11:30:00+00:00",
            ["slot"] = new JArray(new JObject { ["identifier"] = new JObject { ["value"] = slotId } }),
            ["contained"] = new JArray(new JObject
            {
                ["resourceType"] = "Patient", ["id"] = "p1", ["gender"] = "female",
                ["name"] = new JArray(new JObject { ["family"] = "Lee", ["given"] = new JArray("Ann") })
            }),
            ["participant"] = new JArray(new JObject
            {
                ["type"] = new JArray(new JObject { ["coding"] = new JArray(new JObject { ["code"] = attender ? "ATND" : "REF" }) }),
                ["actor"] = new JObject { ["identifier"] = new JObject { ["value"] = "9434765919" } }
            })
        }.ToString();

        [Fact]
        public void Fhir1PostAppointmentBooksThroughTheServiceAndCancels()
        {
            var adapter = _service.Adapter("1");
            var headers = new NameValueCollection();
            var booked = Parse(adapter.PostAppointment(Fhir1Appointment("102", "pending"), headers));
            var id = (string)booked["id"];
            Assert.Equal("booked", (string)booked["status"]);
            // The Location header has to carry the new id with history version 0.
            Assert.Equal($"/Appointment/{id}/_history/0", headers["Location"]);
            // The server keeps the stored appointments by id, so the test can read what the
            // adapter actually sent.
            var stored = _service.Server.Appointments[id];
            Assert.Equal("102", (string)stored["slotId"]);
            Assert.Equal("Lee", (string)stored["attender"]["surname"]);
            Assert.Equal("9434765919", (string)stored["attender"]["nhsNum"]);

            // ToString on a JObject indents its output, which puts exactly "\"value\": \"1\"" in
            // the text, so this Replace swaps the identifier value "1" for the booked id. It is
            // the id that tells the service which appointment to cancel.
            var cancel = Fhir1Appointment("102", "cancelled").Replace("\"value\": \"1\"", $"\"value\": \"{id}\"");
            // Cancelling returns null rather than an appointment.
            Assert.Null(adapter.PostAppointment(cancel, new NameValueCollection()));
            Assert.Equal("cancelled", (string)_service.Server.Appointments[id]["status"]);
            // The reason text of the cancelling appointment ends up as the stored
            // cancellationReason.
            Assert.Equal("Cough", (string)_service.Server.Appointments[id]["cancellationReason"]);
        }

        [Fact]
        public void Stu3PostAppointmentBooksThroughTheServiceAndCancels()
        {
            var adapter = _service.Adapter("3");
            var booked = Parse(adapter.PostAppointment(Stu3Appointment("103", "proposed"), new NameValueCollection()));
            var id = (string)booked["id"];
            Assert.Equal("booked", (string)booked["status"]);
            var stored = _service.Server.Appointments[id];
            Assert.Equal("103", (string)stored["slotId"]);
            // The contained patient's "female" is stored as "Female".
            Assert.Equal("Female", (string)stored["attender"]["gender"]);
            Assert.Equal("Cough", (string)stored["reason"]);

            var cancel = Parse(Stu3Appointment("103", "cancelled"));
            // An STU3 cancel names its target by the resource id, not by an identifier.
            cancel["id"] = id;
            Assert.Null(adapter.PostAppointment(cancel.ToString(), new NameValueCollection()));
            Assert.Equal("cancelled", (string)_service.Server.Appointments[id]["status"]);
            Assert.Equal("Cough", (string)_service.Server.Appointments[id]["cancellationReason"]);
        }

        [Theory]
        [InlineData("1")]
        [InlineData("3")]
        public void PostAppointmentNeedsAnAppointmentWithAnAttender(string version)
        {
            var adapter = _service.Adapter(version);
            var noAttender = version == "1" ? Fhir1Appointment("101", "pending", false) : Stu3Appointment("201", "proposed", false);
            // A participant typed "REF" does not count as an attender, so the adapter must throw.
            Assert.Throws<ArgumentException>(() => adapter.PostAppointment(noAttender, new NameValueCollection()));
            // A resource that is not an Appointment must also be rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => adapter.PostAppointment("{\"resourceType\":\"Patient\"}", new NameValueCollection()));
        }

        [Fact]
        public void AFhirVersionHeaderSwitchesTheDiary()
        {
            var adapter = _service.Adapter("1");
            // An adapter set up with FhirVersion 1 returns a schedule without a "type" member.
            Assert.Null(Parse(adapter.GetSchedule("2025-06-02"))["type"]);
            // A FhirVersion header on the call makes the same adapter answer in STU3, which the
            // presence of "type" shows.
            var stu3 = Parse(adapter.GetSchedule("2025-06-02", new NameValueCollection { { "FhirVersion", "3" } }));
            Assert.NotNull(stu3["type"]);
        }
    }
}
