using System.Collections.Generic;
using System.Runtime.Serialization;
using Hl7.Fhir.Model;

namespace AdditionalFhirResources
{
    /// <summary>
    /// A bookable period of a schedule; DSTU1 has no such resource.
    /// </summary>
    public class Slot : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public CodeableConcept Type { get; set; }
        public ResourceReference Schedule { get; set; }
        public SlotFreeBusyType? FreeBusyType { get; set; }
        public Instant Start { get; set; }
        public Instant End { get; set; }

        public enum SlotFreeBusyType
        {
            [EnumMember(Value = "BUSY")] Busy,
            [EnumMember(Value = "FREE")] Free,
            [EnumMember(Value = "BUSY-UNAVAILABLE")] BusyUnavailable,
            [EnumMember(Value = "BUSY-TENTATIVE")] BusyTentative
        }
    }

    /// <summary>
    /// The diary of a clinician or service that slots belong to.
    /// </summary>
    public class Schedule : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public ResourceReference Actor { get; set; }
    }

    public class Appointment : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public AppointmentStatus? Status { get; set; }
        public CodeableConcept Reason { get; set; }
        public Instant Start { get; set; }
        public Instant End { get; set; }
        public List<ResourceReference> Slot { get; set; }
        public string Comment { get; set; }
        public List<AppointmentParticipantComponent> Participant { get; set; }

        public enum AppointmentStatus { Proposed, Pending, Booked, Arrived, Fulfilled, Cancelled, Noshow }
    }

    public class AppointmentParticipantComponent : Element
    {
        public List<CodeableConcept> Type { get; set; }
        public ResourceReference Actor { get; set; }
        public ParticipantStatus? Status { get; set; }

        public enum ParticipantStatus { Accepted, Declined, Tentative, NeedsAction }
    }

    /// <summary>
    /// Resource metadata; slots carry their data controller and processors as its extensions.
    /// </summary>
    public class Meta : Hl7.Fhir.Model.Meta
    {
    }

    /// <summary>
    /// A reference by identifier, which DSTU1 references lack; it is written as
    /// "valueResourceReferenceExtended".
    /// </summary>
    public class ResourceReferenceExtended : ResourceReference
    {
    }
}
