// Stand-in for the FHIR .NET SDK resources (DSTU1 and STU3 members side by side on one class).
using System;
using System.Collections.Generic;

namespace Hl7.Fhir.Model
{
    /// <summary>
    /// DSTU1 (title, updated, Entries of ResourceEntry) and STU3 (type, Entry of EntryComponent) in one
    /// class; FhirSerializer writes the first form, FhirJsonSerializer the second.
    /// </summary>
    public partial class Bundle : Resource
    {
        private List<BundleEntry> _entries;
        private List<EntryComponent> _entry;

        public Bundle() { }

        public Bundle(string title, DateTimeOffset lastUpdated)
        {
            Title = title;
            LastUpdated = lastUpdated;
        }

        public new UriString Id { get => base.Id; set => base.Id = value; }
        public string Title { get; set; }
        public DateTimeOffset? LastUpdated { get; set; }
        public List<BundleEntry> Entries { get => _entries ??= new List<BundleEntry>(); set => _entries = value; }
        public BundleType? Type { get; set; }
        public List<EntryComponent> Entry { get => _entry ??= new List<EntryComponent>(); set => _entry = value; }

        public EntryComponent AddResourceEntry(Resource resource, string fullUrl)
        {
            var entry = new EntryComponent { FullUrl = fullUrl, Resource = resource };
            Entry.Add(entry);
            return entry;
        }

        public enum BundleType { Document, Message, Transaction, TransactionResponse, Batch, BatchResponse, History, Searchset, Collection }

        public enum HTTPVerb { GET, POST, PUT, DELETE }

        public partial class EntryComponent : Element
        {
            public string FullUrl { get; set; }
            public Resource Resource { get; set; }
            public RequestComponent Request { get; set; }
        }

        public partial class RequestComponent : Element
        {
            public HTTPVerb? Method { get; set; }
            public string Url { get; set; }
        }
    }

    public abstract partial class BundleEntry
    {
        public UriString Id { get; set; }
        public string Title { get; set; }
        public DateTimeOffset? LastUpdated { get; set; }
    }

    public partial class ResourceEntry : BundleEntry
    {
        public Resource Resource { get; set; }
    }

    public partial class Binary : Resource
    {
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }

    public partial class Patient : DomainResource
    {
        /// <summary>
        /// Like the other list members here that have no backing field, this reads as null until it
        /// is assigned, whereas the SDK creates an empty list on first read. Only members with a
        /// backing field, such as Bundle.Entry, Observation.Component and DiagnosticReport.Result,
        /// behave like the SDK here.
        /// </summary>
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
        public List<Contact> Telecom { get; set; }
        public GenderValue? Gender { get; set; }
        public string BirthDate { get; set; }
    }

    public partial class Organization : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
    }

    public partial class Practitioner : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
    }

    public partial class Location : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public partial class Observation : DomainResource
    {
        private List<ComponentComponent> _component;

        public Hl7.Fhir.Model.ObservationStatus? Status { get; set; }
        public CodeableConcept Name { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public DateTimeOffset? Issued { get; set; }
        public List<ResourceReference> Performer { get; set; }
        public Element Value { get; set; }
        public CodeableConcept Interpretation { get; set; }
        public string Comments { get; set; }
        public string Comment { get; set; }
        public ObservationReliability? Reliability { get; set; }
        public ResourceReference Specimen { get; set; }
        // Holds DSTU1 ObservationReferenceRangeComponent and STU3 ReferenceRangeComponent lists alike.
        public IEnumerable<ReferenceRangeComponent> ReferenceRange { get; set; }
        public List<ObservationRelatedComponent> Related { get; set; }
        public List<ComponentComponent> Component { get => _component ??= new List<ComponentComponent>(); set => _component = value; }

        // DSTU1 spelling of the status enum.
        public static class ObservationStatus
        {
            public const Hl7.Fhir.Model.ObservationStatus Final = Hl7.Fhir.Model.ObservationStatus.Final;
        }

        public enum ObservationReliability { Ok, Ongoing, Early, Questionable, Calibrating, Error, Unknown }

        public partial class ReferenceRangeComponent : Element
        {
            public Quantity Low { get; set; }
            public Quantity High { get; set; }
        }

        public partial class ObservationReferenceRangeComponent : ReferenceRangeComponent
        {
        }

        public partial class ObservationRelatedComponent : Element
        {
            public ResourceReference Target { get; set; }
        }

        public partial class ComponentComponent : Element
        {
            public CodeableConcept Code { get; set; }
            public Element Value { get; set; }
        }
    }

    public partial class Condition : DomainResource
    {
        public ConditionClinicalStatusCodes? ClinicalStatus { get; set; }
        public CodeableConcept Severity { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Encounter { get; set; }
        public ResourceReference Context { get; set; }
        public string DateAsserted { get; set; }
        public string AssertedDate { get; set; }
        public ResourceReference Asserter { get; set; }
        public string Notes { get; set; }
        public List<Annotation> Note { get; set; }

        public enum ConditionClinicalStatusCodes { Active, Recurrence, Inactive, Remission, Resolved }
    }

    public partial class Encounter : DomainResource
    {
        public EncounterStatus? Status { get; set; }
        public EncounterClass? Class { get; set; }
        public ResourceReference Subject { get; set; }
        // Hold the DSTU1 Encounter*Component lists and the STU3 *Component lists alike.
        public IEnumerable<ParticipantComponent> Participant { get; set; }
        public Period Period { get; set; }
        public IEnumerable<LocationComponent> Location { get; set; }

        public enum EncounterStatus { Planned, Arrived, Triaged, InProgress, Onleave, Finished, Cancelled, EnteredInError, Unknown }

        // DSTU1 spelling of the status enum.
        public static class EncounterState
        {
            public const EncounterStatus Finished = EncounterStatus.Finished;
        }

        public enum EncounterClass { Inpatient, Outpatient, Ambulatory, Emergency, Home, Field, Daytime, Virtual }

        public partial class ParticipantComponent : Element
        {
            public ResourceReference Individual { get; set; }
        }

        public partial class EncounterParticipantComponent : ParticipantComponent
        {
        }

        public partial class LocationComponent : Element
        {
            public ResourceReference Location { get; set; }
        }

        public partial class EncounterLocationComponent : LocationComponent
        {
        }
    }

    public partial class Medication : DomainResource
    {
        public CodeableConcept Code { get; set; }
    }

    public partial class MedicationPrescription : DomainResource
    {
        public string DateWritten { get; set; }
        public MedicationPrescriptionStatus? Status { get; set; }
        public ResourceReference Patient { get; set; }
        public ResourceReference Prescriber { get; set; }
        public ResourceReference Encounter { get; set; }
        public ResourceReference Medication { get; set; }
        public List<MedicationPrescriptionDosageInstructionComponent> DosageInstruction { get; set; }
        public MedicationPrescriptionDispenseComponent Dispense { get; set; }

        public enum MedicationPrescriptionStatus { Active, OnHold, Completed, EnteredInError, Stopped, Superceded }

        public partial class MedicationPrescriptionDosageInstructionComponent : Element
        {
            public string Text { get; set; }
        }

        public partial class MedicationPrescriptionDispenseComponent : Element
        {
            public int? NumberOfRepeatsAllowed { get; set; }
            public Quantity Quantity { get; set; }
        }
    }

    public partial class MedicationRequest : DomainResource
    {
        public MedicationRequestStatus? Status { get; set; }
        public MedicationRequestIntent? Intent { get; set; }
        public Element Medication { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public string AuthoredOn { get; set; }
        public RequesterComponent Requester { get; set; }
        public ResourceReference Recorder { get; set; }
        public List<Annotation> Note { get; set; }
        public List<Dosage> DosageInstruction { get; set; }
        public DispenseRequestComponent DispenseRequest { get; set; }

        public enum MedicationRequestStatus { Active, OnHold, Cancelled, Completed, EnteredInError, Stopped, Draft, Unknown }

        public enum MedicationRequestIntent { Proposal, Plan, Order, InstanceOrder }

        public partial class RequesterComponent : Element
        {
            public ResourceReference Agent { get; set; }
            public ResourceReference OnBehalfOf { get; set; }
        }

        public partial class DispenseRequestComponent : Element
        {
            public Period ValidityPeriod { get; set; }
            public int? NumberOfRepeatsAllowed { get; set; }
            public SimpleQuantity Quantity { get; set; }
        }
    }

    public partial class AllergyIntolerance : DomainResource
    {
        public AllergyIntoleranceClinicalStatus? ClinicalStatus { get; set; }
        public AllergyIntoleranceVerificationStatus? VerificationStatus { get; set; }
        public AllergyIntoleranceType? Type { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Patient { get; set; }
        public ResourceReference Subject { get; set; }
        public string RecordedDate { get; set; }
        public string AssertedDate { get; set; }
        public ResourceReference Recorder { get; set; }
        public ResourceReference Asserter { get; set; }
        public ResourceReference Substance { get; set; }
        public SensitivityStatus? Status { get; set; }
        // Named with an underscore because the enum holds the plain name; written as "sensitivityType".
        public SensitivityType? SensitivityType_ { get; set; }
        public List<Annotation> Note { get; set; }
        public List<ReactionComponent> Reaction { get; set; }

        public enum SensitivityStatus { Suspected, Confirmed, Refuted, Resolved }

        public enum SensitivityType { Allergy, Intolerance, Unknown }

        public enum AllergyIntoleranceClinicalStatus { Active, Inactive, Resolved }

        public enum AllergyIntoleranceVerificationStatus { Unconfirmed, Confirmed, Refuted, EnteredInError }

        public enum AllergyIntoleranceType { Allergy, Intolerance }

        public partial class ReactionComponent : Element
        {
            public CodeableConcept Substance { get; set; }
            public List<CodeableConcept> Manifestation { get; set; }
        }
    }

    public partial class Immunization : DomainResource
    {
        public ImmunizationStatusCodes? Status { get; set; }
        public bool? NotGiven { get; set; }
        public string Date { get; set; }
        public CodeableConcept VaccineType { get; set; }
        public CodeableConcept VaccineCode { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Patient { get; set; }
        public ResourceReference Encounter { get; set; }
        public bool? RefusedIndicator { get; set; }
        public bool? Reported { get; set; }
        public bool? PrimarySource { get; set; }
        public ResourceReference Performer { get; set; }
        public ResourceReference Manufacturer { get; set; }
        public string LotNumber { get; set; }
        public string ExpirationDate { get; set; }
        public CodeableConcept Site { get; set; }
        public List<PractitionerComponent> Practitioner { get; set; }
        public List<Annotation> Note { get; set; }

        public enum ImmunizationStatusCodes { Completed, EnteredInError }

        public partial class PractitionerComponent : Element
        {
            public ResourceReference Actor { get; set; }
        }
    }

    public partial class DocumentReference : DomainResource
    {
        public Identifier MasterIdentifier { get; set; }
        public Hl7.Fhir.Model.DocumentReferenceStatus? Status { get; set; }
        public CodeableConcept Type { get; set; }
        public ResourceReference Subject { get; set; }
        public List<ResourceReference> Author { get; set; }
        public DateTimeOffset? Indexed { get; set; }
        public string Description { get; set; }
        public string MimeType { get; set; }
        public UriString Location { get; set; }
        public List<ContentComponent> Content { get; set; }
        public ContextComponent Context { get; set; }

        // DSTU1 spelling of the status enum.
        public static class DocumentReferenceStatus
        {
            public const Hl7.Fhir.Model.DocumentReferenceStatus Current = Hl7.Fhir.Model.DocumentReferenceStatus.Current;
        }

        public partial class ContentComponent : Element
        {
            public Attachment Attachment { get; set; }
        }

        public partial class ContextComponent : Element
        {
            public ResourceReference Encounter { get; set; }
        }
    }

    public partial class DiagnosticReport : DomainResource
    {
        private List<ResourceReference> _result;

        public List<Identifier> Identifier { get; set; }
        public DiagnosticReportStatus? Status { get; set; }
        public CodeableConcept Category { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public DateTimeOffset? Issued { get; set; }
        public List<ResourceReference> Result { get => _result ??= new List<ResourceReference>(); set => _result = value; }

        public enum DiagnosticReportStatus { Registered, Partial, Preliminary, Final, Amended, Corrected, Appended, Cancelled, EnteredInError, Unknown }
    }

    public partial class Schedule : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<ResourceReference> Actor { get; set; }
        public Period PlanningHorizon { get; set; }
    }

    public partial class Slot : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<CodeableConcept> ServiceType { get; set; }
        public ResourceReference Schedule { get; set; }
        public SlotStatus? Status { get; set; }
        public DateTimeOffset? Start { get; set; }
        public DateTimeOffset? End { get; set; }

        public enum SlotStatus { Busy, Free, BusyUnavailable, BusyTentative, EnteredInError }
    }

    public partial class Appointment : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public AppointmentStatus? Status { get; set; }
        public List<CodeableConcept> ServiceType { get; set; }
        public List<CodeableConcept> Reason { get; set; }
        public DateTimeOffset? Start { get; set; }
        public DateTimeOffset? End { get; set; }
        public int? MinutesDuration { get; set; }
        public List<ResourceReference> Slot { get; set; }
        public string Comment { get; set; }
        public List<ParticipantComponent> Participant { get; set; }

        public enum AppointmentStatus { Proposed, Pending, Booked, Arrived, Fulfilled, Cancelled, Noshow, EnteredInError }

        public partial class ParticipantComponent : Element
        {
            public List<CodeableConcept> Type { get; set; }
            public ResourceReference Actor { get; set; }
            public ParticipationStatus? Status { get; set; }
        }
    }

    public partial class ValueSet : DomainResource
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public PublicationStatus? Status { get; set; }
        public Markdown Description { get; set; }
        public ValueSetDefineComponent Define { get; set; }
        public ComposeComponent Compose { get; set; }

        // DSTU1 spelling of the status enum.
        public static class ValueSetStatus
        {
            public const PublicationStatus Active = PublicationStatus.Active;
        }

        public partial class ValueSetDefineComponent : Element
        {
            public UriString System { get; set; }
            public List<ValueSetDefineConceptComponent> Concept { get; set; }
        }

        public partial class ValueSetDefineConceptComponent : Element
        {
            public string Code { get; set; }
            public string Display { get; set; }
        }

        public partial class ComposeComponent : Element
        {
            public List<ConceptSetComponent> Include { get; set; }
        }

        public partial class ConceptSetComponent : Element
        {
            public UriString System { get; set; }
            public List<ConceptReferenceComponent> Concept { get; set; }
        }

        public partial class ConceptReferenceComponent : Element
        {
            public string Code { get; set; }
            public string Display { get; set; }
        }
    }
}
