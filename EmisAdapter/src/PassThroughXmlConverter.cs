/*
 * Meets the converter contract without converting. Record, patient, appointment and slot XML come
 * back exactly as received. The metadata, user, organisation and location objects are serialised
 * to XML. A null object gives null, except metadata, which is serialised directly.
 */
using System;
using Common;

namespace EmisAdapter
{
    /// <summary>
    /// Hands the EMIS XML back unchanged; the session's own objects are given as XML.
    /// </summary>
    public class PassThroughXmlConverter : IEmisXmlConverter
    {
        public IClinicalSystemAdapter ClinicalSystemAdapter { get; set; }

        public string FromMetadata(ClinicalSystemMetadata metadata) => metadata.SerialiseObjectToXml();
        public string FromSession(IClinicalSystemSession session) => session.CurrentUser?.SerialiseObjectToXml();
        public string FromOrganisation(OrgLocation organisation) => organisation?.SerialiseObjectToXml();
        public string FromUser(User user) => user?.SerialiseObjectToXml();
        public string FromLocation(OrgLocation location) => location?.SerialiseObjectToXml();
        /// <summary>
        /// The organisation object itself is returned, not XML.
        /// </summary>
        public object ToOrganization(OrgLocation organisation) => organisation;

        public string FromMatchedPatients(string matchedPatientsXml, string checkMatchesNhsNumber) => matchedPatientsXml;
        public string FromMedicalRecord(string medicalRecordXml, IClinicalSystemSession session, string demographics = null) => medicalRecordXml;
        public string ToMedicalRecord(IUser user, string data, string operation) => data;
        public string FromAppointmentSlotTypeList(string appointmentConfigXml) => appointmentConfigXml;
        public string FromPatientAppointments(string appointmentXml, string patientId) => appointmentXml;
        public string ScheduleFromAppointmentSessionList(string xml, DateTime date) => xml;
        public string SlotFromSlotList(string xml, ScheduleInfo scheduleInfo) => xml;
        public string AppointmentFromSlotList(string xml, ScheduleInfo scheduleInfo) => xml;

        /// <summary>
        /// Nothing is read from the input, so the parameters come back at their defaults and the
        /// text is returned unchanged.
        /// </summary>
        public string GetAppointmentInfo(string json, out AppointmentParams appointmentParams)
        {
            appointmentParams = new AppointmentParams();
            return json;
        }
    }
}
