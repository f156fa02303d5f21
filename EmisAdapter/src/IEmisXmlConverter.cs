/*
 * Declares the EMIS conversions added to IDataConverter. They cover patient match results, medical
 * record XML in both directions, slot types, patient appointments, and schedule, slot and
 * appointment XML from session and slot lists. The file also declares ApiState.
 */
using System;
using Common;

namespace EmisAdapter
{
    /// <summary>
    /// InitialisedPwdOk is an alias with the same value as Initialized, not a separate state.
    /// </summary>
    public enum ApiState { Null, Created, InitialisedPwdExpired, Initialized, InitialisedPwdOk = Initialized, LoggedOn }

    public interface IEmisXmlConverter : IDataConverter
    {
        string FromMatchedPatients(string matchedPatientsXml, string checkMatchesNhsNumber);
        string FromMedicalRecord(string medicalRecordXml, IClinicalSystemSession session, string demographics = null);
        string ToMedicalRecord(IUser user, string data, string operation);
        string FromAppointmentSlotTypeList(string appointmentConfigXml);
        string FromPatientAppointments(string appointmentXml, string patientId);
        IClinicalSystemAdapter ClinicalSystemAdapter { get; set; }
        string ScheduleFromAppointmentSessionList(string xml, DateTime date);
        string SlotFromSlotList(string xml, ScheduleInfo scheduleInfo);
        string AppointmentFromSlotList(string xml, ScheduleInfo scheduleInfo);
        string GetAppointmentInfo(string json, out AppointmentParams appointmentParams);
    }
}
