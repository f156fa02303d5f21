using System.Linq;
using Fhir1;
using Appointment = AdditionalFhirResources.Appointment;

namespace EmisAdapter.EmisFhir1
{
    public partial class EmisJsonConverter1
    {
        /// <summary>
        /// The slot comes from the appointment's slot reference ("Slot/12"), else its first
        /// identifier; the patient is the attender (ATND).
        /// </summary>
        private static void GetAppointmentInfo(Appointment appointment, AppointmentParams appointmentParams)
        {
            if (appointment == null)
            {
                return;
            }
            appointmentParams.SlotId = FhirUtils.ReferenceId(appointment.Slot?.FirstOrDefault()) ?? appointment.Identifier?.FirstOrDefault()?.Value;
            appointmentParams.PatientId = FhirUtils.FindParticipant(appointment.Participant, "ATND");
            appointmentParams.IsCancelled = appointment.Status == Appointment.AppointmentStatus.Cancelled;
            appointmentParams.AppointmentReason = appointment.Reason?.Text ?? appointment.Reason?.Coding?.FirstOrDefault()?.Display;
        }
    }
}
