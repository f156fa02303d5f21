/*
 * Exposes an appointment booking backend, reached through a Swagger-generated REST client, as a
 * clinical-system adapter. The constructor parses the connection string into ConnectionSettings,
 * builds or accepts the API client, then asks Diary.Instance for the FHIR-version-specific diary
 * that turns API data into JSON bundles. Plain methods forward to that diary. The overloads taking
 * a NameValueCollection first pass the headers to ConnectionSettings.CheckHeaders and then call
 * the plain method. Posting an appointment can write a Location entry back into the supplied
 * headers. The diary is shared state, and a callback handed to ConnectionSettings rebuilds it.
 */
using System.Collections.Specialized;
using System.Data.Common;
using System.Reflection;
using System.Runtime.CompilerServices;
using Common;
using IO.Swagger.Api;
using IO.Swagger.Client;

[assembly: InternalsVisibleTo("BasicAppointmentAdapterTest.Fhir3")]

namespace BasicAppointmentAdapter
{
    public class AppointmentBookingAdapter : IClinicalSystemAdapter, IAppointmentAdapter, IClinicalSystemAdapter2, IAppointmentAdapter2
    {
        /// <summary>
        /// Not readonly because ResetConverter replaces it with a fresh diary built from the same
        /// API client and settings.
        /// </summary>
        private IDiary _diary;
        private readonly ConnectionSettings _connectionSettings;
        private readonly IDefaultApi _api;

        /// <summary>
        /// A caller may pass its own client in api; when it is null one is built from the settings.
        /// Order matters here: _connectionSettings must be set before CreateApi reads it, and _api
        /// must be set before Diary.Instance receives it.
        /// </summary>
        public AppointmentBookingAdapter(string connectionString, IDefaultApi api = null)
        {
            Metadata = null;
            CurrentSession = null;

            Utils.AsClinicalSystemProfile(Assembly.GetExecutingAssembly().GetName(), Diary.ProfileName);

            // DbConnectionStringBuilder splits the string into key/value pairs, so
            // "Address=x;user=y;Key=z" yields the items that CreateApi and Diary.Instance later
            // read by name.
            var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // ResetConverter is handed over as a callback, so the settings object can trigger a
            // rebuild of the diary.
            _connectionSettings = new ConnectionSettings(settings, null, ResetConverter, SystemType.Appointment);

            _api = api ?? CreateApi();
            _diary = Diary.Instance(_api, _connectionSettings);
        }

        private IDefaultApi CreateApi()
        {
            // The base path comes from the Address item, and the basic credentials come from the
            // user and password items.
            var api = new DefaultApi(_connectionSettings.GetItem("Address"))
            {
                Configuration =
                {
                    Username = _connectionSettings.GetItem("user"),
                    Password = _connectionSettings.GetItem("password")
                }
            };

            var key = _connectionSettings.GetItem("Key");
            // The x-api-key header is added only when GetItem returns a non-null Key; otherwise
            // requests carry just the username and password.
            if (key != null) api.Configuration.ApiKey.Add("x-api-key", key);
            return api;
        }
        #region Demographics

        public string FindPatientByIdentifier(string identifier)
        {
            // Goes to the diary's CreatePatient, which returns the empty bundle for an empty
            // identifier and otherwise whatever the subclass's GetPatient builds.
            return _diary.CreatePatient(identifier);
        }

        public string FindPatientByBirthDate(string birthdate)
        {
			throw new System.NotImplementedException();
        }

        public string FindPatientByName(string surname, string forenames)
        {
			throw new System.NotImplementedException();
        }

        public string GetPatientDemographics(string patientId)
        {
			throw new System.NotImplementedException();
        }
        #endregion

        public string GetPatientRecord(string patientId)
        {
            throw new System.NotImplementedException();
        }

        public void AddToPatientRecord(string patientId, string data, string operation = null)
        {
            throw new System.NotImplementedException();
        }

        public string GetOrganisation(string identifier)
        {
            throw new System.NotImplementedException();
        }

        public string GetUser(string identifier)
        {
            throw new System.NotImplementedException();
        }

        public string GetLocation(string identifier)
        {
            throw new System.NotImplementedException();
        }

        public string GetValueSet(string identifier)
        {
            throw new System.NotImplementedException();
        }
        #region WithHeaders
        public string Metadata { get; }
        public string CurrentSession { get; }

        /// <summary>
        /// Unlike the other header overloads, this one returns Metadata without passing the headers
        /// to CheckHeaders.
        /// </summary>
        public string GetMetadata(NameValueCollection headers)
        {
            return Metadata;
        }

        public string GetCurrentSession(NameValueCollection headers)
        {
            // Every header overload follows this pattern: CheckHeaders runs first, so whatever it
            // does with the headers happens before the plain method is reached.
            _connectionSettings.CheckHeaders(headers);
            return CurrentSession;
        }

        public string FindPatientByIdentifier(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByIdentifier(identifier);
        }

        public string FindPatientByBirthDate(string birthdate, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByBirthDate(birthdate);
        }

        public string FindPatientByName(string surname, string forenames, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByName(surname, forenames);
        }

        public string GetPatientDemographics(string patientId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetPatientDemographics(patientId);
        }

        public string GetPatientRecord(string patientId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetPatientRecord(patientId);
        }

        public void AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            AddToPatientRecord(patientId, data, operation);
        }
        public string GetOrganisation(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetOrganisation(identifier);
        }

        public string GetUser(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetUser(identifier);
        }

        public string GetLocation(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetLocation(identifier);
        }

        public string GetValueSet(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetValueSet(identifier);
        }

        public string GetAttachment(string binaryId, NameValueCollection headers)
        {
            throw new System.NotImplementedException();
        }

        public string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers)
        {
            throw new System.NotImplementedException();
        }
        #endregion

        public event LoginDetails RequestLoginDetails;

        private void ResetConverter()
        {
            // Builds a new diary from the same client and settings, so the diary again matches the
            // settings' current STU3 flag and their Description and Controller items.
            _diary = Diary.Instance(_api, _connectionSettings);
        }

        public string GetSchedule(string date)
        {
            // Any non-empty date gives the same default schedule, and an empty date gives the
            // empty bundle.
            return _diary.ScheduleBundle(date);
        }

        public string GetSlot(string availabilityId, string date)
        {
            return _diary.SlotBundle(availabilityId, date);
        }

        public string GetAppointment(string availabilityId, string date)
        {
            
            return _diary.AppointmentBundle(availabilityId, date);
        }

        public void PostAppointment(string data)
        {
            // The outputs are discarded, so callers of this overload get no result, no id and no
            // cancellation flag.
            bool isCancelled;
            string id;
            DoPostAppointment(data, out isCancelled, out id);
        }

        private string DoPostAppointment(string data, out bool isCancelled, out string id)
        {
            isCancelled = false;
            id = null;
            // Blank or whitespace data returns null without calling the API, which leaves
            // isCancelled false and id null.
            return string.IsNullOrWhiteSpace(data) ? null : _diary.ProcessAppointment(data, out isCancelled, out id);
        }

        public void PostSlot(string data)
        {
            throw new System.NotImplementedException();
        }

        public string GetSchedule(string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetSchedule(date);
        }

        public string GetSlot(string availabilityId, string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetSlot(availabilityId, date);
        }

        public string GetAppointment(string availabilityId, string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetAppointment(availabilityId, date);
        }

        public string PostAppointment(string data, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            string id;
            bool isCancelled;
            var result = DoPostAppointment(data, out isCancelled, out id);

            // Null is returned for a cancellation, for blank data and when no headers were given.
            // In the last case the booking has still been made.
            if (isCancelled || result == null || headers == null) return null;

            // A booking that returns id 42 adds Location "/Appointment/42/_history/0" to the
            // caller's collection, which is changed in place.
            if (!string.IsNullOrEmpty(id)) headers.Add("Location", $"/Appointment/{id}/_history/0");
            return result;
        }

        public void PostSlot(string data, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            PostSlot(data);
        }

        public string GetAppointments(string patientId, NameValueCollection headers)
        {
            throw new System.NotImplementedException();
        }
    }
}
