/*
 * Operations a diary exposes, each returning a string; ProcessAppointment also reports any
 * cancellation and the booked id.
 */
namespace BasicAppointmentAdapter
{
    public interface IDiary
    {
        string CreatePatient(string identifier);
        string ScheduleBundle(string date);
        string SlotBundle(string scheduleId, string date);
        string AppointmentBundle(string scheduleId, string date);
        string ProcessAppointment(string fhir, out bool isCancelled, out string appointmentId);
    }
}
