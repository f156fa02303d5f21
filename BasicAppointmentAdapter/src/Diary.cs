/*
 * Holds the part of the diary that does not depend on the FHIR version: the identifier and
 * extension system URIs, the API client, the empty-bundle JSON, and the service description and
 * controller values. Instance picks the STU3 subclass or the other one from the settings. The
 * public bundle methods screen empty input here and hand the real work to abstract members that
 * the subclass implements, while booking and cancelling call the API directly.
 */
using Common;
using IO.Swagger.Api;
using IO.Swagger.Model;
using Appointment = IO.Swagger.Model.Appointment;

namespace BasicAppointmentAdapter
{
    public abstract class Diary : IDiary
    {
        public const string ProfileName = "BasicAppointment";
        protected const string SessionIdentifierScheme = "http://appointments.example/sessionId";
        protected const string SlotIdentifierScheme = "http://appointments.example/slotId";
        protected const string SlotTypeScheme = "http://appointments.example/slotType";
        protected const string AppointmentIdentifierScheme = "http://appointments.example/appointmentId";

        protected const string DataProcessorScheme =
            "https://fhir.hl7.org.uk/STU3/StructureDefinition/Extension-CareConnect-DataProcessor-1";

        protected const string DataControllerScheme =
            "https://fhir.hl7.org.uk/STU3/StructureDefinition/Extension-CareConnect-DataController-1";

        protected readonly IDefaultApi Api;
        protected readonly string EmptyBundleAsJson;
        protected readonly string Controller;
        protected readonly string ServiceDescription;

        /// <summary>
        /// emptyBundle is already serialised JSON, and it is returned as-is whenever a request has
        /// nothing to return.
        /// </summary>
        protected Diary(IDefaultApi api, string serviceDescription, string controllerGuid, string emptyBundle)
        {
            Api = api;
            ServiceDescription = serviceDescription;
            Controller = controllerGuid;
            EmptyBundleAsJson = emptyBundle;
        }

        public static IDiary Instance(IDefaultApi api, ConnectionSettings connectionSettings)
        {
            // Both branches read the same Description and Controller items; only IsStu3 decides
            // which subclass is built.
            if (connectionSettings.IsStu3)
            return Fhir3.Diary3.Create(api, connectionSettings.GetItem("Description"), connectionSettings.GetItem("Controller"));

            return Fhir1.Diary1.Create(api, connectionSettings.GetItem("Description"), connectionSettings.GetItem("Controller"));
        }

        public string ScheduleBundle(string date)
        {
            // The date matters only for being empty: any non-empty date yields the same default
            // schedule.
            return string.IsNullOrEmpty(date) ? EmptyBundleAsJson : DefaultScheduleAsJson();
        }

        protected abstract string DefaultScheduleAsJson();

        public string SlotBundle(string scheduleId, string date)
        {
            // scheduleId is checked only for emptiness. Slots are fetched by date alone, after the
            // FHIR date string is converted.
            if (string.IsNullOrEmpty(scheduleId) || string.IsNullOrEmpty(date)) return EmptyBundleAsJson;
            var slots = Api.GetSlotsForDate(DateUtils.FhirDateToDate(date));

            // A null or empty slot list also gives the empty bundle, so GetSlotBundle never
            // receives zero slots.
            return slots == null || slots.Count == 0 ? EmptyBundleAsJson : GetSlotBundle(slots);
        }

        protected abstract string GetSlotBundle(Slots slots);

        public string AppointmentBundle(string scheduleId, string date)
        {
            // Always returns the empty bundle, whatever the arguments.
            return EmptyBundleAsJson;
        }

        public string CreatePatient(string identifier)
        {
            return string.IsNullOrEmpty(identifier) ? EmptyBundleAsJson : GetPatient(identifier);
        }

        protected abstract string GetPatient(string identifier);

        public abstract string ProcessAppointment(string fhir, out bool isCancelled, out string appointmentId);

        protected void CancelAppointment(Appointment appointment)
        {
            Api.CancelAppointment(appointment.Id, appointment);
        }

        protected string MakeNewAppointment(Appointment appointment)
        {
            var newAppointment = Api.BookAppointment(appointment);
            // The caller gets the id assigned by the API, not the one that was sent.
            return newAppointment.Id;
        }
    }
}
