using System;
using System.Collections.Generic;
using System.Linq;
using AdditionalFhirResources;
using Common;
using Hl7.Fhir.Model;

namespace Fhir1
{
    /// <summary>
    /// DSTU1 helpers. Codings carry the clinical system's scheme name ("READ2", "SNOMED") as a relative
    /// system; AddGenericFhirCoding adds the same code under the scheme's FHIR system url.
    /// </summary>
    public static class FhirUtils
    {
        public const string AssociatedEncounterExtension = "http://fhir.mireto.com/associatedEncounter";

        private static readonly Dictionary<string, string> FhirSystems = new Dictionary<string, string>
        {
            { "READ2", "http://read.info/readv2" },
            { "CTV3", "http://read.info/ctv3" },
            { "SNOMED", "http://snomed.info/sct" },
        };

        /// <summary>
        /// The FHIR system url of a scheme name, or the given system when it has none.
        /// </summary>
        internal static string FhirSystem(string scheme)
        {
            return scheme != null && FhirSystems.TryGetValue(scheme, out var system) ? system : scheme;
        }

        #region Entries and references
        public static ResourceEntry CreateResourceEntry(this Resource resource, string id = null)
        {
            if (resource == null) return null;

            id = string.IsNullOrEmpty(id) ? resource.Id : id;
            return new ResourceEntry
            {
                Id = string.IsNullOrEmpty(id) ? null : $"{resource.GetType().Name}/{id}",
                LastUpdated = FhirSystemTime.Now(),
                Resource = resource
            };
        }

        /// <summary>
        /// A reference such as "Patient/12"; no id gives no reference.
        /// </summary>
        public static ResourceReference CreateNameValueResourceReference(FhirResourceReference resourceType, string id, string display = null)
        {
            return CreateNameValueResourceReference(resourceType.ResourceName(), id, display);
        }

        internal static ResourceReference CreateNameValueResourceReference(string resourceType, string id, string display = null)
        {
            if (string.IsNullOrEmpty(id)) return null;

            return new ResourceReference
            {
                Reference = $"{resourceType}/{id}",
                Display = display
            };
        }

        public static ResourceReference SimpleResourceReference(string display)
        {
            return string.IsNullOrEmpty(display) ? null : new ResourceReference { Display = display };
        }

        public static ResourceReference MedicationReference(Medication medication)
        {
            return CreateNameValueResourceReference("Medication", medication?.Id, DisplayValue(medication?.Code));
        }

        /// <summary>
        /// The id a reference points at: "Patient/12", "http://host/Patient/12/_history/2" and "#12"
        /// all give "12".
        /// </summary>
        public static string ReferenceId(ResourceReference reference)
        {
            return ReferenceId(reference?.Reference);
        }

        internal static string ReferenceId(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;

            var history = reference.IndexOf("/_history", StringComparison.Ordinal);
            if (history >= 0) reference = reference.Substring(0, history);
            var id = reference.Split('/').Last().TrimStart('#');
            return id.Length == 0 ? null : id;
        }

        public static T GetFirstContainedOfType<T>(Resource resource) where T : Resource
        {
            return resource?.Contained?.OfType<T>().FirstOrDefault();
        }

        public static Medication MatchedMedication(this MedicationPrescription prescription, List<ResourceEntry> entries)
        {
            return FindResource<Medication>(prescription, ReferenceId(prescription?.Medication), entries);
        }

        /// <summary>
        /// The Binary whose id the document's location names, e.g. "Binary/12.{GUID}".
        /// </summary>
        public static Binary MatchingBinary(this DocumentReference document, List<ResourceEntry> entries)
        {
            return FindResource<Binary>(document, ReferenceId((string)document?.Location), entries);
        }

        private static T FindResource<T>(Resource owner, string id, IEnumerable<ResourceEntry> entries) where T : Resource
        {
            if (id == null) return null;

            return owner?.Contained.OfType<T>().FirstOrDefault(r => r.Id == id)
                   ?? entries?.Select(e => e?.Resource).OfType<T>().FirstOrDefault(r => r.Id == id);
        }
        #endregion

        #region Identifiers
        public static Identifier CreateIdentifier(string system, string value, string label = null)
        {
            if (string.IsNullOrEmpty(value)) return null;

            return new Identifier
            {
                System = string.IsNullOrEmpty(system) ? null : system,
                Value = value,
                Label = label
            };
        }

        public static List<Identifier> CreateIdentifierList(string system, string value)
        {
            var identifier = CreateIdentifier(system, value);
            return identifier == null ? null : new List<Identifier> { identifier };
        }

        /// <summary>
        /// The value of the first identifier under the system.
        /// </summary>
        public static string GetValue(List<Identifier> identifiers, string system)
        {
            return identifiers?.FirstOrDefault(i => i != null && i.System == system)?.Value;
        }
        #endregion

        #region Codes
        /// <summary>
        /// A concept of text alone; no text gives no concept.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string text)
        {
            return string.IsNullOrEmpty(text) ? null : new CodeableConcept { Text = text };
        }

        public static CodeableConcept CreateCodeableConcept(string system, string code, string display, UriKind kind)
        {
            return CreateCodeableConcept(system, code, display, null, null, null, kind);
        }

        /// <summary>
        /// A coded concept: the code first, then the mapped code (with the same display) when there
        /// is one. No code gives no concept.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string system, string code, string display, string mapSystem = null,
            string mapCode = null, string text = null, UriKind kind = UriKind.RelativeOrAbsolute)
        {
            if (string.IsNullOrEmpty(code)) return null;

            var concept = new CodeableConcept
            {
                Coding = new List<Coding> { CreateCoding(system, code, display, kind) },
                Text = text
            };
            if (!string.IsNullOrEmpty(mapCode))
            {
                concept.Coding.Add(CreateCoding(mapSystem, mapCode, display, kind));
            }
            return concept;
        }

        /// <summary>
        /// The preferred scheme's coding comes first, so FindPreferredScheme and readers that take the
        /// first coding agree; the term is the concept's text.
        /// </summary>
        public static CodeableConcept CreateCodeableConceptWithPreferredScheme(string preferredScheme, string preferredCode,
            string term, string otherScheme, string otherCode, UriKind kind)
        {
            return CreateCodeableConcept(preferredScheme, preferredCode, term, otherScheme, otherCode, term, kind);
        }

        private static Coding CreateCoding(string system, string code, string display, UriKind kind)
        {
            return new Coding
            {
                System = string.IsNullOrEmpty(system) ? null : new Uri(system, kind),
                Code = code,
                Display = display
            };
        }

        /// <summary>
        /// Adds the code under the FHIR system url of its scheme (READ2, CTV3, SNOMED); schemes without
        /// one, and codes already present under that url, add nothing.
        /// </summary>
        public static void AddGenericFhirCoding(CodeableConcept concept, string scheme, string code, string display)
        {
            if (concept == null || string.IsNullOrEmpty(scheme) || string.IsNullOrEmpty(code)) return;

            var system = FhirSystem(scheme);
            if (system == scheme) return;
            concept.Coding ??= new List<Coding>();
            if (concept.Coding.Any(c => c.System == system && c.Code == code)) return;
            concept.Coding.Add(new Coding { System = system, Code = code, Display = display });
        }

        /// <summary>
        /// The first coding under the scheme, by its name or its FHIR system url.
        /// </summary>
        public static Coding FindPreferredScheme(CodeableConcept concept, string scheme)
        {
            if (string.IsNullOrEmpty(scheme)) return null;

            var system = FhirSystem(scheme);
            return concept?.Coding?.FirstOrDefault(c => c != null && (c.System == scheme || c.System == system));
        }

        public static bool IsNotCoded(CodeableConcept concept)
        {
            return concept?.Coding == null || concept.Coding.Count == 0;
        }

        public static void CheckIsCoded(CodeableConcept concept)
        {
            if (IsNotCoded(concept)) throw new ArgumentException("The concept is not coded");
        }

        /// <summary>
        /// The concept's display: the given coding's, else the text, else the first coding display.
        /// </summary>
        public static string DisplayValue(this CodeableConcept concept, Coding coding = null)
        {
            if (!string.IsNullOrEmpty(coding?.Display)) return coding.Display;
            if (!string.IsNullOrEmpty(concept?.Text)) return concept.Text;
            return concept?.Coding?.FirstOrDefault(c => !string.IsNullOrEmpty(c?.Display))?.Display;
        }

        /// <summary>
        /// A condition severity: SNOMED severe for a significant problem, mild otherwise, followed by the
        /// clinical system's own coding.
        /// </summary>
        public static CodeableConcept Severity(bool isSevere, string system, string code, string display)
        {
            var concept = isSevere
                ? CreateCodeableConcept("http://snomed.info/sct", "24484000", "Severe", null, null, display)
                : CreateCodeableConcept("http://snomed.info/sct", "255604002", "Mild", null, null, display);
            if (!string.IsNullOrEmpty(code))
            {
                concept.Coding.Add(new Coding { System = system, Code = code, Display = display });
            }
            return concept;
        }
        #endregion

        #region Extensions
        public static void AddExtension(IExtendable extendable, string url, Element value)
        {
            extendable.AddExtension(url, value);
        }

        /// <summary>
        /// Adds the value as a string extension, even when it is empty.
        /// </summary>
        public static void AddExtension(this IExtendable extendable, KeyValuePair<string, string> urlAndValue)
        {
            extendable.AddExtension(urlAndValue.Key, new FhirString(urlAndValue.Value));
        }

        public static Element GetExtension(IExtendable extendable, string url)
        {
            return extendable?.Extension?.FirstOrDefault(e => e != null && e.Url == url)?.Value;
        }

        public static CodeableConcept GetCodeableConceptExtension(this IExtendable extendable, string url)
        {
            return GetExtension(extendable, url) as CodeableConcept;
        }

        /// <summary>
        /// Links a resource without an encounter member to its consultation; no id adds nothing.
        /// </summary>
        public static void AddAssociatedEncounter(this IExtendable extendable, string consultationId)
        {
            var encounter = CreateNameValueResourceReference(FhirResourceReference.Encounter, consultationId);
            if (extendable == null || encounter == null) return;
            extendable.AddExtension(AssociatedEncounterExtension, encounter);
        }
        #endregion

        #region Appointments
        public static ResourceReference FindActor(List<AppointmentParticipantComponent> participants, string role)
        {
            return participants?.FirstOrDefault(p => HasRole(p?.Type, role))?.Actor;
        }

        internal static bool HasRole(List<CodeableConcept> types, string role)
        {
            return types != null && types.Any(t => t?.Coding != null && t.Coding.Any(c => c?.Code == role));
        }

        /// <summary>
        /// The id of the participant in the role, else its display.
        /// </summary>
        public static string FindParticipant(List<AppointmentParticipantComponent> participants, string role)
        {
            var actor = FindActor(participants, role);
            return ReferenceId(actor) ?? actor?.Identifier?.Value ?? actor?.Display;
        }
        #endregion

        #region Record filing
        /// <summary>
        /// The entries to turn into consultation elements: all but the encounter itself.
        /// </summary>
        public static bool ResourcesToTransform(ResourceEntry entry)
        {
            return entry?.Resource != null && !(entry.Resource is Encounter);
        }

        /// <summary>
        /// A single condition with no encounter is filed on its own.
        /// </summary>
        public static Condition GetSingleCondition(Bundle bundle)
        {
            var resources = bundle?.Entries.OfType<ResourceEntry>().Select(e => e.Resource).Where(r => r != null).ToList();
            return SingleCondition(resources);
        }

        internal static Condition SingleCondition(List<Resource> resources)
        {
            if (resources == null || resources.Any(r => r is Encounter)) return null;
            var conditions = resources.OfType<Condition>().ToList();
            return conditions.Count == 1 ? conditions[0] : null;
        }

        /// <summary>
        /// A consultation to file needs exactly one encounter, with its patient and period.
        /// </summary>
        public static Encounter CheckEntriesAndGetEncounter(this List<ResourceEntry> entries)
        {
            return CheckEncounter(entries?.Select(e => e?.Resource));
        }

        internal static Encounter CheckEncounter(IEnumerable<Resource> resources)
        {
            var encounters = resources?.OfType<Encounter>().ToList() ?? new List<Encounter>();
            if (encounters.Count != 1)
                throw new ArgumentException($"The bundle must hold one Encounter, it holds {encounters.Count}");

            var encounter = encounters[0];
            if (string.IsNullOrEmpty(encounter.Subject?.Reference) && string.IsNullOrEmpty(encounter.Subject?.Identifier?.Value))
                throw new ArgumentException("The Encounter does not reference a patient");
            if (encounter.Period == null)
                throw new ArgumentException("The Encounter has no period");
            return encounter;
        }

        /// <summary>
        /// Gives each encounter participant that references a practitioner in the entries that
        /// practitioner's name as display.
        /// </summary>
        public static void AddPractitionerNameToEncounter(List<BundleEntry> entries)
        {
            AddPractitionerNames(entries?.OfType<ResourceEntry>().Select(e => e.Resource).ToList());
        }

        internal static void AddPractitionerNames(List<Resource> resources)
        {
            if (resources == null) return;

            var names = resources.OfType<Practitioner>()
                .Where(p => !string.IsNullOrEmpty(p.Id))
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => FullName(g.First()));
            var participants = resources.OfType<Encounter>()
                .SelectMany(e => e.Participant ?? Enumerable.Empty<Encounter.ParticipantComponent>())
                .Where(p => p?.Individual?.Reference?.StartsWith("Practitioner/") == true);
            foreach (var participant in participants)
            {
                if (names.TryGetValue(ReferenceId(participant.Individual), out var name) && !string.IsNullOrEmpty(name))
                {
                    participant.Individual.Display = name;
                }
            }
        }

        private static string FullName(Practitioner practitioner)
        {
            var name = practitioner.Name?.FirstOrDefault();
            if (name == null) return null;
            var parts = (name.Prefix ?? new List<string>())
                .Concat(name.Given ?? new List<string>())
                .Concat((IEnumerable<string>)name.Family ?? new List<string>())
                .Where(p => !string.IsNullOrEmpty(p));
            var fullName = string.Join(" ", parts);
            return fullName.Length == 0 ? null : fullName;
        }

        public static Period CreatePeriodFromDefaultLongDateFormat(string date)
        {
            var fhirDate = DateUtils.ConvertDefaultDateToFhirDate(date);
            return fhirDate == null ? null : new Period { Start = fhirDate, End = fhirDate };
        }

        /// <summary>
        /// The clinical system's location as the session keeps it.
        /// </summary>
        public static OrgLocation AsOrgLocation(this Location location)
        {
            return location == null ? null : new OrgLocation { Identifier = location.Id, Name = location.Name, Description = location.Description };
        }
        #endregion
    }
}
