/*
 * An appointment in the booking service's JSON. Under DefaultApi's settings, Status travels as
 * "booked" or "cancelled", and unset properties are left out.
 */
using System;

namespace IO.Swagger.Model
{
    public class Appointment
    {
        public enum StatusEnum
        {
            Booked,
            Cancelled
        }

        public string Id { get; set; }
        public string SlotId { get; set; }
        public StatusEnum? Status { get; set; }
        public Person Attender { get; set; }
        public string Referrer { get; set; }
        public DateTime? Start { get; set; }
        public string Reason { get; set; }
        public string CancellationReason { get; set; }
    }
}
