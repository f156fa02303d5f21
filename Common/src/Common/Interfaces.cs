/*
 * Contracts between the service host and the clinical-system adapters. The first adapter and
 * appointment interfaces take plain arguments. Their "2" forms also take the request headers,
 * which ConnectionSettings.CheckHeaders can apply before the call, and they add calls of their
 * own. IDataConverter turns the session types into FHIR. IUser and IClinicalSystemSession are the
 * narrow views of User and ClinicalSystemSession that converters receive.
 */
using System.Collections.Specialized;

namespace Common
{
    /// <summary>
    /// Raised by an adapter that needs credentials it was not given.
    /// </summary>
    public delegate void LoginDetails(string user, string password);

    /// <summary>
    /// ConnectionSettings takes Emis when no system type is given.
    /// </summary>
    public enum SystemType
    {
        Emis,
        Appointment
    }

    /// <summary>
    /// The clinical calls every adapter answers; each returns FHIR JSON.
    /// </summary>
    public interface IClinicalSystemAdapter
    {
        string Metadata { get; }
        string CurrentSession { get; }
        string FindPatientByIdentifier(string identifier);
        string FindPatientByBirthDate(string birthdate);
        string FindPatientByName(string surname, string forenames);
        string GetPatientDemographics(string patientId);
        string GetPatientRecord(string patientId);
        /// <summary>
        /// Writes data to the patient's record; operation may be left null.
        /// </summary>
        void AddToPatientRecord(string patientId, string data, string operation = null);
        string GetOrganisation(string identifier);
        string GetUser(string identifier);
        string GetLocation(string identifier);
        string GetValueSet(string identifier);
        event LoginDetails RequestLoginDetails;
    }

    /// <summary>
    /// The clinical calls with the request headers, which are checked against the connection
    /// settings before the call.
    /// </summary>
    public interface IClinicalSystemAdapter2
    {
        string GetMetadata(NameValueCollection headers);
        string GetCurrentSession(NameValueCollection headers);
        string FindPatientByIdentifier(string identifier, NameValueCollection headers);
        string FindPatientByBirthDate(string birthdate, NameValueCollection headers);
        string FindPatientByName(string surname, string forenames, NameValueCollection headers);
        string GetPatientDemographics(string patientId, NameValueCollection headers);
        string GetPatientRecord(string patientId, NameValueCollection headers);
        /// <summary>
        /// Present only in the header-taking form, together with GetChangedPatients.
        /// </summary>
        string GetAttachment(string binaryId, NameValueCollection headers);
        void AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers);
        string GetOrganisation(string identifier, NameValueCollection headers);
        string GetUser(string identifier, NameValueCollection headers);
        string GetLocation(string identifier, NameValueCollection headers);
        string GetValueSet(string identifier, NameValueCollection headers);
        /// <summary>
        /// Patients changed since lastUpdated; demographicsOnly limits the reply to demographic
        /// data.
        /// </summary>
        string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers);
    }

    public interface IAppointmentAdapter
    {
        string GetSchedule(string date);
        string GetSlot(string scheduleId, string date);
        string GetAppointment(string scheduleId, string date);
        void PostAppointment(string data);
        void PostSlot(string data);
    }

    public interface IAppointmentAdapter2
    {
        string GetSchedule(string date, NameValueCollection headers);
        string GetSlot(string scheduleId, string date, NameValueCollection headers);
        string GetAppointment(string scheduleId, string date, NameValueCollection headers);
        string GetAppointments(string patientId, NameValueCollection headers);
        /// <summary>
        /// Unlike IAppointmentAdapter.PostAppointment, this returns a string.
        /// </summary>
        string PostAppointment(string data, NameValueCollection headers);
        void PostSlot(string data, NameValueCollection headers);
    }

    /// <summary>
    /// Turns the session's own objects into FHIR JSON.
    /// </summary>
    public interface IDataConverter
    {
        string FromMetadata(ClinicalSystemMetadata metadata);
        string FromSession(IClinicalSystemSession session);
        string FromOrganisation(OrgLocation organisation);
        string FromUser(User user);
        string FromLocation(OrgLocation location);
        /// <summary>
        /// Returns an object rather than JSON so the caller can keep the resource;
        /// ClinicalSystemSession.ThisOrganisationAsFhir holds such a value, and
        /// SessionConversions.ToResources uses it when it is a Resource.
        /// </summary>
        object ToOrganization(OrgLocation organisation);
    }

    public interface IUser
    {
        string Id { get; }
        string Guid { get; }
    }

    public interface IClinicalSystemSession
    {
        /// <summary>
        /// Only Id and Guid are visible here; ClinicalSystemSession also exposes the full User
        /// through its own CurrentUser property.
        /// </summary>
        IUser CurrentUser { get; }
        string CurrentPatientId { get; set; }
        /// <summary>
        /// In ClinicalSystemSession this is the organisation's Identifier, or null while no
        /// organisation is set.
        /// </summary>
        string OrganisationId { get; }
    }
}
