using System.Linq;
using Fhir3;
using Hl7.Fhir.Model;

namespace EmisAdapter.EmisFhir3
{
    public partial class EmisJsonConverter3
    {
        /// <summary>
        /// The slot comes from the appointment's first slot reference, else its first identifier;
        /// the patient is the attender (ATND).
        /// </summary>
        private static void GetAppointmentInfo(Appointment appointment, AppointmentParams appointmentParams)
        {
            if (appointment == null)
            {
                return;
            }
            var reason = appointment.Reason?.FirstOrDefault();
            appointmentParams.SlotId = FhirUtils3.GetFirstIdentifier(appointment.Slot) ?? appointment.Identifier?.FirstOrDefault()?.Value;
            appointmentParams.PatientId = FhirUtils3.GetFirstIdentifier(appointment.Participant, "ATND");
            appointmentParams.IsCancelled = appointment.Status == Appointment.AppointmentStatus.Cancelled;
            appointmentParams.AppointmentReason = reason?.Text ?? reason?.Coding?.FirstOrDefault()?.Display;
        }
    }
}
