using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common;
using Fhir1;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir3
{
    /// <summary>
    /// STU3 helpers. Codings carry FHIR system urls where the scheme has one (READ2, CTV3, SNOMED), the
    /// scheme name otherwise; FindPreferredScheme finds a scheme under either.
    /// </summary>
    public static class FhirUtils3
    {
        private const string FhirDateTimeFormat = "yyyy-MM-ddTHH:mm:sszzz";
        private const string ParticipationTypeSystem = "http://hl7.org/fhir/v3/ParticipationType";
        private const string RepeatInformationExtension = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-MedicationRepeatInformation-1";
        private const string PrescriptionTypeExtension = "http://fhir.mireto.com/prescriptionType";

        #region Json
        public static Bundle EmptyBundle(string profile)
        {
            return new Bundle { Type = Bundle.BundleType.Searchset, Meta = MetaProfile(profile) };
        }

        public static string ToJson(this Base value)
        {
            return new FhirJsonSerializer().SerializeToString(value);
        }

        public static Resource ToResource(this string json)
        {
            return new FhirJsonParser().Parse<Resource>(json);
        }

        public static Bundle ToBundle(this string json)
        {
            return new FhirJsonParser().Parse<Bundle>(json);
        }

        public static Bundle.EntryComponent AddResourceEntry(this Bundle bundle, Resource resource)
        {
            return bundle.AddResourceEntry(resource, null);
        }

        public static Meta MetaProfile(string profile)
        {
            return new Meta { Profile = string.IsNullOrEmpty(profile) ? null : new List<string> { profile } };
        }
        #endregion

        #region Codes
        /// <summary>
        /// A concept of text alone; no text gives no concept. User-defined text is free text, so it is
        /// trimmed and blank text gives no concept; the system's own text is kept as it is.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string text, bool isUserDefined = false)
        {
            if (isUserDefined) text = text?.Trim();
            return string.IsNullOrEmpty(text) ? null : new CodeableConcept { Text = text };
        }

        /// <summary>
        /// A coded concept: the code first, then the mapped code with the same display. Scheme names
        /// become FHIR system urls where they have one. No code gives no concept.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string system, string code, string display, string mapSystem = null,
            string mapCode = null, string text = null)
        {
            if (string.IsNullOrEmpty(code)) return null;

            var concept = new CodeableConcept
            {
                Coding = new List<Coding> { new Coding { System = FhirUtils.FhirSystem(system), Code = code, Display = display } },
                Text = text
            };
            if (!string.IsNullOrEmpty(mapCode))
            {
                concept.Coding.Add(new Coding { System = FhirUtils.FhirSystem(mapSystem), Code = mapCode, Display = display });
            }
            return concept;
        }

        public static List<CodeableConcept> CreateCodeableConceptList(string system, string code, string display)
        {
            return AsList(CreateCodeableConcept(system, code, display));
        }

        public static List<CodeableConcept> CreateCodeableConceptList(string text, bool isUserDefined)
        {
            return AsList(CreateCodeableConcept(text, isUserDefined));
        }

        public static Coding FindPreferredScheme(this CodeableConcept concept, string scheme)
        {
            return FhirUtils.FindPreferredScheme(concept, scheme);
        }

        public static bool IsNotCoded(this CodeableConcept concept)
        {
            return FhirUtils.IsNotCoded(concept);
        }

        public static void CheckIsCoded(this CodeableConcept concept)
        {
            FhirUtils.CheckIsCoded(concept);
        }

        public static CodeableConcept SeverityToCodeableConcept(bool isSevere, string system, string code, string display)
        {
            return FhirUtils.Severity(isSevere, system, code, display);
        }

        /// <summary>
        /// The reaction of an allergy the clinical system records only as a drug allergy.
        /// </summary>
        public static List<CodeableConcept> DrugAllergyConcept()
        {
            return CreateCodeableConceptList("SNOMED", "416098002", "Drug allergy");
        }

        public static Quantity.QuantityComparator? ToQuantityComparator(string comparator)
        {
            switch (comparator?.Trim())
            {
                case "<":
                    return Quantity.QuantityComparator.LessThan;
                case "<=":
                    return Quantity.QuantityComparator.LessOrEqual;
                case ">=":
                    return Quantity.QuantityComparator.GreaterOrEqual;
                case ">":
                    return Quantity.QuantityComparator.GreaterThan;
                default:
                    return null;
            }
        }
        #endregion

        #region Identifiers
        public static Identifier CreateIdentifier(string system, string value)
        {
            return FhirUtils.CreateIdentifier(system, value);
        }

        public static List<Identifier> CreateIdentifierList(string system, string value)
        {
            return FhirUtils.CreateIdentifierList(system, value);
        }

        /// <summary>
        /// An identifier of system and value alone, even with no value.
        /// </summary>
        public static List<Identifier> CreateBasicIdentifierList(string system, string value)
        {
            return new List<Identifier> { new Identifier { System = system, Value = value } };
        }

        /// <summary>
        /// The NHS number and, when given, a local identifier; neither gives null.
        /// </summary>
        public static List<Identifier> CreatePatientIdentifiers(string nhsNumber, string localId, string localSystem)
        {
            var identifiers = new[]
            {
                FhirUtils.CreateIdentifier("https://fhir.nhs.uk/Id/nhs-number", nhsNumber),
                FhirUtils.CreateIdentifier(localSystem, localId)
            }.Where(i => i != null).ToList();
            return identifiers.Count == 0 ? null : identifiers;
        }

        public static string GetValue(List<Identifier> identifiers, string system)
        {
            return FhirUtils.GetValue(identifiers, system);
        }

        /// <summary>
        /// The identifier (else referenced id) of the first reference that has one.
        /// </summary>
        public static string GetFirstIdentifier(List<ResourceReference> references)
        {
            return references?.Select(GetIdentifier).FirstOrDefault(id => !string.IsNullOrEmpty(id));
        }

        /// <summary>
        /// The identifier of the first participant in the role, e.g. "ATND" for the attender.
        /// </summary>
        public static string GetFirstIdentifier(List<Appointment.ParticipantComponent> participants, string role)
        {
            return participants?
                .Where(p => FhirUtils.HasRole(p?.Type, role))
                .Select(p => GetIdentifier(p.Actor))
                .FirstOrDefault(id => !string.IsNullOrEmpty(id));
        }

        public static string GetIdentifier(this ResourceReference reference)
        {
            var identifier = reference?.Identifier?.Value;
            return string.IsNullOrEmpty(identifier) ? FhirUtils.ReferenceId(reference) : identifier;
        }
        #endregion

        #region References
        /// <summary>
        /// A reference such as "Patient/12"; no id gives no reference.
        /// </summary>
        public static ResourceReference ResourceReference(this FhirResourceReference resourceType, string id)
        {
            return FhirUtils.CreateNameValueResourceReference(resourceType, id);
        }

        public static ResourceReference SimpleResourceReference(string display)
        {
            return FhirUtils.SimpleResourceReference(display);
        }

        public static List<ResourceReference> SimpleResourceReferenceAsList(string display)
        {
            return AsList(SimpleResourceReference(display));
        }

        /// <summary>
        /// A reference by identifier, for things the clinical system knows only by id; no id gives none.
        /// </summary>
        public static ResourceReference IdentifierAsResourceReference(string id, string display = null)
        {
            return string.IsNullOrEmpty(id) ? null : new ResourceReference { Identifier = new Identifier { Value = id }, Display = display };
        }

        public static List<ResourceReference> IdentifierAsResourceReferenceList(string id, string display = null)
        {
            return AsList(IdentifierAsResourceReference(id, display));
        }

        public static ResourceReference AsContainedReference(this Resource resource)
        {
            return string.IsNullOrEmpty(resource?.Id) ? null : new ResourceReference { Reference = "#" + resource.Id };
        }

        public static MedicationRequest.RequesterComponent AsRequesterComponent(this ResourceReference agent)
        {
            return agent == null ? null : new MedicationRequest.RequesterComponent { Agent = agent };
        }

        /// <summary>
        /// An appointment participant known by id, typed by its participation role, e.g. "ATND"
        /// "attender"; no id gives none.
        /// </summary>
        public static Appointment.ParticipantComponent ToParticipant(string id, string display = null, string role = null, string fhirRoleName = null)
        {
            if (string.IsNullOrEmpty(id)) return null;

            return new Appointment.ParticipantComponent
            {
                Type = CreateCodeableConceptList(ParticipationTypeSystem, role, fhirRoleName),
                Actor = IdentifierAsResourceReference(id, display),
                Status = ParticipationStatus.Accepted
            };
        }

        public static T GetFirstContainedOfType<T>(this DomainResource resource) where T : Resource
        {
            return FhirUtils.GetFirstContainedOfType<T>(resource);
        }
        #endregion

        #region Extensions
        public static string GetStrExtension(IExtendable extendable, string url)
        {
            return (FhirUtils.GetExtension(extendable, url) as Primitive<string>)?.Value;
        }

        public static Coding GetCodingExtension(this IExtendable extendable, string url)
        {
            return FhirUtils.GetExtension(extendable, url) as Coding;
        }

        /// <summary>
        /// Adds the text as a string extension; no text adds nothing.
        /// </summary>
        public static void TryAddExtension(this IExtendable extendable, string url, string value)
        {
            if (!string.IsNullOrEmpty(value)) TryAddExtension(extendable, url, new FhirString(value));
        }

        public static void TryAddExtension(this IExtendable extendable, string url, Element value)
        {
            if (extendable != null && value != null) extendable.AddExtension(url, value);
        }

        public static void TryAddExtensionAsCode(this IExtendable extendable, string url, string code)
        {
            if (!string.IsNullOrEmpty(code)) TryAddExtension(extendable, url, new Code(code));
        }

        /// <summary>
        /// The care connect repeat information: repeats allowed, repeats issued and the review date as the
        /// authorisation expiry. Parts with no value are left out, and with none no extension is added.
        /// </summary>
        public static void AddCareConnectRepeatInfoExtension(MedicationRequest medicationRequest, int? repeatsAllowed, int? repeatsIssued, DateTime reviewDate)
        {
            var repeatInformation = new Extension { Url = RepeatInformationExtension };
            if (repeatsAllowed.HasValue) repeatInformation.AddExtension("numberOfRepeatPrescriptionsAllowed", new Integer(repeatsAllowed));
            if (repeatsIssued.HasValue) repeatInformation.AddExtension("numberOfRepeatPrescriptionsIssued", new Integer(repeatsIssued));
            if (reviewDate != DateTime.MinValue) repeatInformation.AddExtension("authorisationExpiryDate", new FhirDateTime(ToFhirDateTime(reviewDate)));
            if (repeatInformation.Extension.Count > 0) medicationRequest.Extension.Add(repeatInformation);
        }

        /// <summary>
        /// The prescription type follows the intent: an order is acute, a plan a repeat and an instance
        /// order an issue of a repeat.
        /// </summary>
        public static void AddPrescriptionTypeExtension(this MedicationRequest prescription)
        {
            switch (prescription.Intent)
            {
                case MedicationRequest.MedicationRequestIntent.Order:
                    prescription.TryAddExtension(PrescriptionTypeExtension, Utils.PrescriptionType.Acute.ToString());
                    break;
                case MedicationRequest.MedicationRequestIntent.Plan:
                    prescription.TryAddExtension(PrescriptionTypeExtension, Utils.PrescriptionType.Repeat.ToString());
                    break;
                case MedicationRequest.MedicationRequestIntent.InstanceOrder:
                    prescription.TryAddExtension(PrescriptionTypeExtension, Utils.PrescriptionType.Issue.ToString());
                    break;
            }
        }
        #endregion

        #region Annotations
        public static List<Annotation> AsAnnotationList(this string text, string id)
        {
            var annotations = new List<Annotation>();
            annotations.AddAnnotation(id, text);
            return annotations.Count == 0 ? null : annotations;
        }

        /// <summary>
        /// Adds the text as an annotation with the id; no text adds nothing.
        /// </summary>
        public static void AddAnnotation(this List<Annotation> annotations, string id, string text)
        {
            if (!string.IsNullOrEmpty(text)) annotations.Add(new Annotation { ElementId = id, Text = text });
        }

        /// <summary>
        /// The annotation texts one to a line; none gives null.
        /// </summary>
        public static string AsText(this List<Annotation> annotations)
        {
            var texts = annotations?.Select(a => a?.Text).Where(t => !string.IsNullOrEmpty(t)).ToList();
            return texts == null || texts.Count == 0 ? null : string.Join(Environment.NewLine, texts);
        }
        #endregion

        #region Medication and documents
        public static Medication ToMedication(this CodeableConcept code, string id)
        {
            return code == null ? null : new Medication { Id = id, Code = code };
        }

        /// <summary>
        /// The code of the contained medication the request references, else of the first contained one.
        /// </summary>
        public static CodeableConcept ContainedMedication(this MedicationRequest prescription)
        {
            var medications = prescription.Contained.OfType<Medication>().ToList();
            var id = FhirUtils.ReferenceId(prescription.Medication as ResourceReference);
            return (medications.FirstOrDefault(m => m.Id == id) ?? medications.FirstOrDefault())?.Code;
        }

        /// <summary>
        /// A document to file needs its identifier and attached data.
        /// </summary>
        public static bool Invalid(this DocumentReference document)
        {
            var data = document?.Content?.FirstOrDefault()?.Attachment?.Data;
            return document?.MasterIdentifier == null || data == null || data.Length == 0;
        }
        #endregion

        #region Record filing
        public static Condition GetSingleCondition(this Bundle bundle)
        {
            return FhirUtils.SingleCondition(bundle?.Entry.Select(e => e?.Resource).Where(r => r != null).ToList());
        }

        public static Encounter CheckEntriesAndGetEncounter(this List<DomainResource> resources)
        {
            return FhirUtils.CheckEncounter(resources);
        }

        /// <summary>
        /// Keeps every resource but encounters.
        /// </summary>
        public static bool RemoveEncounters(DomainResource resource)
        {
            return !(resource is Encounter);
        }

        public static void AddPractitionerNameToEncounter(List<Bundle.EntryComponent> entries)
        {
            FhirUtils.AddPractitionerNames(entries?.Select(e => e?.Resource).ToList());
        }
        #endregion

        #region Periods
        /// <summary>
        /// A period from a FHIR date; with one day's duration it ends a day after it starts.
        /// </summary>
        public static Period CreatePeriod(string fhirDate, bool withOneDayDuration = false)
        {
            if (string.IsNullOrEmpty(fhirDate)) return null;

            var period = new Period { Start = fhirDate };
            if (withOneDayDuration)
            {
                var start = DateUtils.FhirToDateTime(fhirDate);
                period.End = start == DateTime.MinValue ? null
                    : fhirDate.Length <= 10 ? start.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : ToFhirDateTime(start.AddDays(1));
            }
            return period;
        }

        public static Period CreatePeriodFromDefaultLongDateFormat(this string date)
        {
            return FhirUtils.CreatePeriodFromDefaultLongDateFormat(date);
        }

        /// <summary>
        /// A period on a default date from an "HH:mm" start time to an end time.
        /// </summary>
        public static Period CreatePeriodFromDefaultDateFormat(string date, string startTime, string endTime)
        {
            var start = DateUtils.DefaultDateTimeStringToDateTime(date, startTime);
            if (start == DateTimeOffset.MinValue) return null;

            var end = DateUtils.DefaultDateTimeStringToDateTime(date, endTime);
            return new Period
            {
                Start = start.ToString(FhirDateTimeFormat, CultureInfo.InvariantCulture),
                End = end.ToString(FhirDateTimeFormat, CultureInfo.InvariantCulture)
            };
        }

        private static string ToFhirDateTime(DateTime date)
        {
            return new DateTimeOffset(date).ToString(FhirDateTimeFormat, CultureInfo.InvariantCulture);
        }
        #endregion

        private static List<T> AsList<T>(T item) where T : class
        {
            return item == null ? null : new List<T> { item };
        }
    }
}
