/*
 * Converts the adapter's source medical-record objects (coded events, medications and issues,
 * allergies, attachments, pathology tests and investigations) into Hl7.Fhir.Model resources, with
 * subject, practitioner and encounter references built from the ids passed in. Coded events go
 * through two read-only tables: the record's event type becomes an EventTypeCodeEnum, and that
 * enum picks a builder with a shared four-argument signature. Medications can produce two
 * resources, a prescription and a coded Medication, returned together. Shared private helpers
 * build codeable concepts, quantities and practitioner references. The only static state is the
 * lookup tables, but some public entry points change the objects passed in, such as a pathology
 * code or a resource Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Common;
using Fhir1;
using Hl7.Fhir.Model;

namespace EmisAdapter.EmisFhir1
{
    public static class JsonTransform
    {
        /// <summary>
        /// Each member's number matches the numeric suffix of the EventTypeEventType item it is
        /// mapped from in EventTypeLookup. Unknown is returned for any item not in that table.
        /// </summary>
        public enum EventTypeCodeEnum
        {
            Unknown = -1,
            Text = 0,
            Observation = 1,
            Problem = 2,
            Value = 5,
            Attachment = 7,
            Referral = 8,
            Alert = 10,
            Allergy = 11,
            FamilyHistory = 12,
            Immunisation = 13,
            ProblemRating = 14,
        };

        /// <summary>
        /// Public so that code reading the produced resources can find the allergy type extension
        /// by the same key written in the AllergyType overload below.
        /// </summary>
        public const String AllergyTypeExtension = "http://www.e-mis.com/emisopen/MedicalRecord/AllergyType/AllergyType";

        /// <summary>
        /// Eleven event type items are listed here. Any other item becomes Unknown through
        /// EventType1ToEventTypeCodeEnum, not through an exception.
        /// </summary>
        private static readonly Dictionary<EventTypeEventType, EventTypeCodeEnum> EventTypeLookup = new Dictionary<EventTypeEventType, EventTypeCodeEnum>
        {
            {EventTypeEventType.Item0, EventTypeCodeEnum.Text},
            {EventTypeEventType.Item1, EventTypeCodeEnum.Observation},
            {EventTypeEventType.Item2, EventTypeCodeEnum.Problem},
            {EventTypeEventType.Item5, EventTypeCodeEnum.Value},
            {EventTypeEventType.Item7, EventTypeCodeEnum.Attachment},
            {EventTypeEventType.Item8, EventTypeCodeEnum.Referral},
            {EventTypeEventType.Item10, EventTypeCodeEnum.Alert},
            {EventTypeEventType.Item11, EventTypeCodeEnum.Allergy},
            {EventTypeEventType.Item12, EventTypeCodeEnum.FamilyHistory},
            {EventTypeEventType.Item13, EventTypeCodeEnum.Immunisation},
            {EventTypeEventType.Item14, EventTypeCodeEnum.ProblemRating},
        };

        /// <summary>
        /// Holds one entry for each of the twelve enum members, Unknown included, so unrecognised
        /// event types fall through to CreateObservation. Only Problem, Allergy and Immunisation
        /// get their own builders, and CreateObservation itself hands events that carry a Problem
        /// on to CreateCondition.
        /// </summary>
        private static readonly Dictionary<EventTypeCodeEnum, Func<EventType, String, String, String, Resource>> ConvertFuncLookup = new Dictionary
            <EventTypeCodeEnum, Func<EventType, String, String, String, Resource>>
        {
            {EventTypeCodeEnum.Unknown, CreateObservation},
            {EventTypeCodeEnum.Text, CreateObservation},
            {EventTypeCodeEnum.Observation, CreateObservation},
            {EventTypeCodeEnum.Problem, CreateCondition},
            {EventTypeCodeEnum.Value, CreateObservation},
            {EventTypeCodeEnum.Attachment, CreateObservation},
            {EventTypeCodeEnum.Referral, CreateObservation},
            {EventTypeCodeEnum.Alert, CreateObservation},
            {EventTypeCodeEnum.Allergy, CreateAllergyIntolerance},
            {EventTypeCodeEnum.FamilyHistory, CreateObservation},
            {EventTypeCodeEnum.Immunisation, CreateImmunization},
            {EventTypeCodeEnum.ProblemRating, CreateObservation},
        };

        /// <summary>
        /// C maps to Completed and the other five listed statuses map to Active. A status not
        /// listed here makes CreateMedicationPrescriptionStatus throw KeyNotFoundException from the
        /// dictionary indexer.
        /// </summary>
        private static readonly Dictionary<MedicationTypeStatus, MedicationPrescription.MedicationPrescriptionStatus> MedicationprescriptionStatusLookup = new Dictionary
            <MedicationTypeStatus, MedicationPrescription.MedicationPrescriptionStatus>
        {
            {MedicationTypeStatus.A, MedicationPrescription.MedicationPrescriptionStatus.Active},
            {MedicationTypeStatus.C, MedicationPrescription.MedicationPrescriptionStatus.Completed},
            {MedicationTypeStatus.G, MedicationPrescription.MedicationPrescriptionStatus.Active},
            {MedicationTypeStatus.N, MedicationPrescription.MedicationPrescriptionStatus.Active},
            {MedicationTypeStatus.P, MedicationPrescription.MedicationPrescriptionStatus.Active},
            {MedicationTypeStatus.R, MedicationPrescription.MedicationPrescriptionStatus.Active},
        };

        /// <summary>
        /// Dispatches on the event's type code: the chosen builder receives all four arguments,
        /// even when it ignores the header.
        /// </summary>
        public static Resource CreateResource(EventType e, String patientId, String consultationId, String header)
        {
            return GetCreateResourceFunc(e).Invoke(e, patientId, consultationId, header);
        }

        /// <summary>
        /// A null issue gives an empty array, not null, so callers can enumerate the result
        /// directly. The issue is passed where a MedicationType is expected, and the issue-specific
        /// rules are applied later through type checks.
        /// </summary>
        public static IEnumerable<Resource> CreateResource(IssueType i, String patientId, String consultationId)
        {
            if (i != null)
                return CreateMedicationPrescription(i, patientId, consultationId);
            return new Resource[0];
        }

        /// <summary>
        /// Null input, or a drug with no item, yields an empty array inside
        /// CreateMedicationPrescription.
        /// </summary>
        public static IEnumerable<Resource> CreateResource(MedicationType m, String patientId, String consultationId)
        {
            return CreateMedicationPrescription(m, patientId, consultationId);
        }

        public static Resource CreateResource(AllergyType a, String patientId)
        {
            return CreateAllergyIntolerance(a, patientId);
        }

        public static Resource CreateResource(AttachmentType a, String patientId, String consultationId)
        {
            return CreateDocumentReference(a, patientId, consultationId);
        }

        /// <summary>
        /// Changes the caller's test object: a test whose code has an empty value takes the parent
        /// investigation's code and term as a READ2 code. parent.Code must not be null, because its
        /// Value and Term are read unconditionally.
        /// </summary>
        public static Resource CreateResource(PathologyTestType test, PathologyInvestigationType parent, String patientId,
            DateTime reportDate)
        {
            test.Code = UseCodeOrDefault(test.Code, parent.Code.Value, parent.Code.Term);
            return CreateTestResult(test, patientId, reportDate);
        }

        public static Resource CreateResource(PathologyInvestigationType investigation, String patientId, DateTime reportDate)
        {
            // Like the test overload, this overwrites the investigation's own Code when its value
            // is empty, here with a fixed default code and term.
            investigation.Code = UseCodeOrDefault(investigation.Code, "9b37.", "EDI message");
            return CreateInvestigation(investigation, patientId);
        }

        public static Resource CreateResource(InvestigationType investigation, String patientId)
        {
            return CreateInvestigation(investigation, patientId);
        }

        /// <summary>
        /// Uses ContainsKey before indexing so that an unlisted item gives Unknown rather than a
        /// KeyNotFoundException.
        /// </summary>
        public static EventTypeCodeEnum EventType1ToEventTypeCodeEnum(EventTypeEventType eventType)
        {
            if (!EventTypeLookup.ContainsKey(eventType))
                return EventTypeCodeEnum.Unknown;

            return EventTypeLookup[eventType];
        }

        private static Func<EventType, String, String, String, Resource> GetCreateResourceFunc(EventType e)
        {
            var eventType = EventType1ToEventTypeCodeEnum(e.EventType1);
            if (ConvertFuncLookup.ContainsKey(eventType))
                return ConvertFuncLookup[eventType];

            // Only reachable if an enum member is added without a matching ConvertFuncLookup
            // entry.
            throw new InvalidOperationException("No conversion function for " + eventType);
        }

        private static Resource CreateObservation(EventType e, String patientId, String consultationId, String header)
        {
            // An event carrying problem data becomes a Condition whatever its event type, so an
            // Observation-typed event with a problem never produces an Observation.
            if (e.Problem != null)
                return CreateCondition(e, patientId, consultationId, header);

            Observation observation = new Observation()
            {
                Id = Common.Utils.StripGuid(e.GUID),
                Name = e.CreateCodeableConcept(),
                Issued = e.DateAndTime,
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Comments = e.DescriptiveText,
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown,
                Performer = e.ResponsibleUser.ToPractitionerList(),
            };

            // Only a present numeric value sets Value. The number is converted to decimal and
            // keeps its units.
            if (e.NumericValue != null)
                observation.Value = new Quantity()
                {
                    Value = Convert.ToDecimal(e.NumericValue.Value),
                    Units = e.NumericValue.Units,
                };

            // The header and group id extensions are added only when non-empty, so events without
            // them carry no empty extensions.
            if (!String.IsNullOrEmpty(header))
                observation.AddExtension(new KeyValuePair<string, string>("http://www.e-mis.com/emisopen/MedicalRecord/ElementListType/ConsultationElement/Header", header));
            if (!String.IsNullOrEmpty(e.GroupID))
                observation.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/observationGroup", e.GroupID));

            observation.AddAssociatedEncounter(consultationId);
            return observation;
        }

        /// <summary>
        /// Returns null, not an empty list, when the identity is null, because it goes through
        /// CreateNameValueResourceReferenceAsList.
        /// </summary>
        private static List<ResourceReference> ToPractitionerList(this IdentType emisIdentifier)
        {
            return CreateNameValueResourceReferenceAsList(FhirResourceReference.Practitioner, emisIdentifier);
        }


        /// <summary>
        /// Links the encounter directly through the Encounter property, unlike the other builders,
        /// which call AddAssociatedEncounter.
        /// </summary>
        private static Resource CreateCondition(EventType e, String patientId, String consultationId, String header)
        {
            Condition condition = new Condition()
            {
                Id = Common.Utils.StripGuid(e.GUID),
                Asserter = CreateNameValueResourceReference(FhirResourceReference.Practitioner, e.ResponsibleUser),
                Code = e.CreateCodeableConcept(),
                DateAsserted = Common.DateUtils.ConvertDefaultDateToFhirDate(e.AssignedDate),
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Notes = e.DescriptiveText,
                Encounter = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Encounter, consultationId),
            };

            if (e.Problem != null)
            {
                condition.Severity = SignificanceToCodeableConcept(e.Problem);

                // Adds a second coding for the problem status to the event's own codes. The
                // null-conditional operators skip this when the concept or its coding list is
                // missing.
                condition.Code?.Coding?.Add(ProblemToCoding(e.Problem));
                // Only a problem status of 1 sets the boolean active-problem extension to true.
                // Any other status adds no extension at all.
                if (e.Problem.ProblemStatus == 1)
                {
                    condition.AddExtension("http://fhir.mireto.com/activeProblem", new FhirBoolean(true));
                }
            }
            return condition;
        }


        private static IEnumerable<Resource> CreateMedicationPrescription(MedicationType m, String patientId,
            string consultationId)
        {
            // Null input, a null drug and a drug without an item all return an empty array, so no
            // prescription is produced without a drug.
            if (m == null || m.Drug?.Item == null)
                return new Resource[0];

            string resourceId = Common.Utils.StripGuid(m.GUID);
            // The Medication id is the prescription id with a "med-" prefix. For example, a
            // stripped GUID "abc" gives prescription "abc" and medication "med-abc", so the pair
            // stays distinct but linked.
            var medication = CreateMedicationResource(m, $"med-{resourceId}");
            MedicationPrescription medicationPrescription = new MedicationPrescription()
            {
                Id = resourceId,
                Prescriber = CreateNameValueResourceReference(FhirResourceReference.Practitioner, m.ResponsibleUser),
                DateWritten = Common.DateUtils.ConvertDefaultDateToFhirDate(m.AssignedDate),
                Patient = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Medication = medication == null ? CreateResourceReference(m.Drug) : FhirUtils.MedicationReference(medication),
                DosageInstruction = CreateDosageInstructionComponent(m),
                Encounter = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Encounter, consultationId),
                Dispense = DispenseInformation(m),
                Status = CreateMedicationPrescriptionStatus(m),
            };

            AddPrescriptionTypeExtension(medicationPrescription, m);
            AddLastIssueExtension(medicationPrescription, m);

            // The prescription always comes first, and a Medication is added second only when one
            // was built.
            if (medication != null)
                return new Resource[] { medicationPrescription, medication };

            return new Resource[] { medicationPrescription };
        }

        private static void AddPrescriptionTypeExtension(IExtendable resource, MedicationType m)
        {
            Common.Utils.PrescriptionType type;
            // The repeat check comes before the issue check, so an issue whose prescription type
            // is REPEAT is labelled Repeat, not Issue. Everything else is labelled Acute.
            if (m.PrescriptionType == MedicationTypePrescriptionType.REPEAT)
                type = Common.Utils.PrescriptionType.Repeat;
            else if(m is IssueType)
                type = Common.Utils.PrescriptionType.Issue;
            else
                type = Common.Utils.PrescriptionType.Acute;

            resource.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/prescriptionType", type.ToString()));
        }

        private static void AddLastIssueExtension(IExtendable resource, MedicationType m)
        {
            // The last-issue date is written only for records that are neither issues nor repeats,
            // which are the ones AddPrescriptionTypeExtension labels Acute.
            if (m is IssueType)
                return;

            if (m.PrescriptionType == MedicationTypePrescriptionType.REPEAT)
                return;

            resource.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/lastIssueDate", Common.DateUtils.ConvertDefaultDateToFhirDate(m.DateLastIssue)));
        }

        private static Medication CreateMedicationResource(MedicationType m, String id)
        {
            if (m?.Drug == null)
                return null;

            // Only an IntegerCodeType item can be coded. For a mixture the cast yields null,
            // CreateCodeableConcept returns null, and no Medication resource is created.
            var resourceCodeableConcept = CreateCodeableConcept(m.Drug.Item as IntegerCodeType);
            if (resourceCodeableConcept != null)
            {
                return new Medication()
                {
                    Id = id,
                    Code = resourceCodeableConcept
                };
            }
            return null;
        }

        private static Resource CreateAllergyIntolerance(EventType e, String patientId, string consultationId,
            string header)
        {
            // The event is passed to the shared CodedItemBaseType builder, then the event's full
            // code list is attached as an extension and the encounter is linked.
            Resource resource = CreateAllergyIntolerance(e, patientId);
            resource.AddExtension("http://fhir.mireto.com/codeList", e.CreateCodeableConcept());

            resource.AddAssociatedEncounter(consultationId);

            return resource;
        }

        private static Resource CreateAllergyIntolerance(AllergyType a, String patientId)
        {
            // The explicit cast selects the shared base builder. Without it the call would resolve
            // to this overload again and recurse.
            Resource resource = CreateAllergyIntolerance((CodedItemBaseType)a, patientId);
            // Uses the allergy's Codes property, with no separate term id, so the secondary coding
            // comes from the code itself.
            resource.AddExtension("http://fhir.mireto.com/codeList", a.CreateCodeableConcept());

            // The allergy type is written as an integer extension only when the Specified flag is
            // set, so an unset enum value is not reported as its default.
            if (a.AllergyType1Specified)
            {
                resource.AddExtension(AllergyTypeExtension, new Integer((int)a.AllergyType1));
            }

            return resource;
        }

        /// <summary>
        /// Status is always Confirmed and the type always Allergy, whatever the source. The
        /// substance is a display-only reference holding the item's display term.
        /// </summary>
        private static Resource CreateAllergyIntolerance(CodedItemBaseType c, string patientId)
        {
            AllergyIntolerance allergyIntolerance = new AllergyIntolerance()
            {
                Id = Common.Utils.StripGuid(c.GUID),
                RecordedDate = c.FhirDateTime,
                Recorder = CreateNameValueResourceReference(FhirResourceReference.Practitioner, c.ResponsibleUser),
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Substance = new ResourceReference()
                {
                    Display = c.DisplayTerm,
                },
                Status = AllergyIntolerance.SensitivityStatus.Confirmed,
                SensitivityType_ = AllergyIntolerance.SensitivityType.Allergy,
            };
            // The notes extension is added even when the descriptive text is null or empty.
            allergyIntolerance.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/notes", c.DescriptiveText));
            return allergyIntolerance;
        }

        private static Resource CreateDocumentReference(AttachmentType a, String patientId, string consultationId)
        {
            DocumentReference documentReference = new DocumentReference()
            {
                Id = Common.Utils.StripGuid(a.GUID),
                MasterIdentifier = FhirUtils.CreateIdentifier("http://www.e-mis.com/emisopen/MedicalRecord/IdentType/GUID", a.GUID),
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Author = a.ResponsibleUser.ToPractitionerList(),
                Indexed = a.DateAndTime,
                Type = a.CreateCodeableConcept() ?? FhirUtils.CreateCodeableConcept("EmisWeb attachment"),
                Status = DocumentReference.DocumentReferenceStatus.Current,
                Description = string.IsNullOrEmpty(a.DescriptiveText) ? a.Title : a.DescriptiveText,
                MimeType = "application/binary",
                Location = Common.Utils.ResourceReferenceAsUri(a.BinaryPseudoId(patientId), FhirResourceReference.Binary)
            };

            documentReference.AddAssociatedEncounter(consultationId);

            if (!string.IsNullOrEmpty(a.FileName))
                documentReference.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/documentName", a.FileName));
            return documentReference;
        }

        /// <summary>
        /// Issued comes from the report date passed in by the caller, not from the test, so every
        /// test in one report shares a date.
        /// </summary>
        private static Resource CreateTestResult(PathologyTestType test, string patientId, DateTime reportDate)
        {
            Observation observation = new Observation()
            {
                Id = Common.Utils.StripGuid(test.GUID),
                Name = test.CreateCodeableConcept(),
                Issued = Common.DateUtils.ToNullableDateTimeOffset(reportDate),
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown,
                Specimen = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Specimen, test.SpecimenID),
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Value = ObservationQuantity(test.NumericValue),
                ReferenceRange = ObservationRanges(test.RangeInformationList),
                Comments = EmisUtils.CommentList(test),
                Performer = test.ResponsibleUser.ToPractitionerList(),
            };
            return observation;
        }

        private static Quantity ObservationQuantity(NumericValueType numericValue)
        {
            // A missing numeric value leaves the Observation with no Value rather than a zero
            // quantity.
            if (numericValue == null)
                return null;
            return new Quantity()
            {
                Value = Convert.ToDecimal(numericValue.Value),
                Units = numericValue.Units
            };
        }

        private static List<Observation.ObservationReferenceRangeComponent> ObservationRanges(List<PathologyTestTypeRangeInformation> ranges)
        {
            // Null and empty range lists both give null, so the Observation carries no empty
            // ReferenceRange list.
            if (ranges == null || ranges.Count == 0)
                return null;

            return (from r in ranges select FhirRangeFromEmisRange(r)).ToList();
        }

        private static Observation.ObservationReferenceRangeComponent FhirRangeFromEmisRange(PathologyTestTypeRangeInformation range)
        {
            // Each bound is parsed independently using the current culture's number format, and a
            // bound that fails to parse becomes null. For example, MinRange "3.5" and MaxRange ""
            // give Low 3.5 and a High quantity with no value. Both Quantity objects are still
            // created.
            decimal value;
            decimal? low = decimal.TryParse(range.MinRange, out value) ? value : null;
            decimal? high = decimal.TryParse(range.MaxRange, out value) ? value : null;

            return new Observation.ObservationReferenceRangeComponent
            {
                Low = new Quantity() { Value = low },
                High = new Quantity() { Value = high },
            };

        }

        private static Resource CreateInvestigation(PathologyInvestigationType investigation, string patientId)
        {
            Observation observation = new Observation()
            {
                Id = Common.Utils.StripGuid(investigation.GUID),
                Name = investigation.CreateCodeableConcept(),
                Issued = Common.DateUtils.ToNullableDateTimeOffset(Common.DateUtils.DefaultDateStringToDate(investigation.InvestigationPerformedDateTime)),
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown,
                Specimen = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Specimen, investigation.SpecimenID),
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Comments = EmisUtils.CommentList(investigation),
                Performer = investigation.ResponsibleUser.ToPractitionerList()
            };
            return observation;
        }

        private static Resource CreateInvestigation(InvestigationType investigation, string patientId)
        {
            Observation observation = new Observation()
            {
                Id = Common.Utils.StripGuid(investigation.GUID),
                Name = investigation.CreateCodeableConcept(),
                Issued = Common.DateUtils.ToNullableDateTimeOffset(Common.DateUtils.DefaultDateStringToDate(investigation.AssignedDate)),
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown,
                Specimen = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Specimen, investigation.SpecimenID),
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Comments = EmisUtils.CommentList(investigation),
                Performer = investigation.ResponsibleUser.ToPractitionerList()
            };
            return observation;
        }

        private static StringCodeType UseCodeOrDefault(StringCodeType code, string defaultValue, string defaultTerm)
        {
            // A code counts as present only when its Value is non-empty, so a code with a term but
            // an empty value is still replaced.
            if (!string.IsNullOrEmpty(code?.Value))
                return code;

            // The replacement is always a new READ2 code, so the original object is never edited
            // and the caller decides whether to assign it.
            var newCode = new StringCodeType();
            newCode.Scheme = StringCodeTypeScheme.READ2;
            newCode.Value = defaultValue;
            newCode.Term = defaultTerm;
            return newCode;
        }

        private static Resource CreateImmunization(EventType e, String patientId, string consultationId, string header)
        {
            Immunization immunization = new Immunization()
            {
                Id = Common.Utils.StripGuid(e.GUID),
                Date = e.FhirDateTime,
                VaccineType = e.CreateCodeableConcept(),
                Subject = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId),
                Performer = CreateNameValueResourceReference(FhirResourceReference.Practitioner, e.ResponsibleUser),
                RefusedIndicator = false,
                Reported = false,
                LotNumber = EmisUtils.GetQualifier(e, EventType.QualifierBatchNumber),
                Site = FhirUtils.CreateCodeableConcept(EmisUtils.GetQualifier(e, EventType.QualifierInjectionSite)),
                Manufacturer = FhirUtils.SimpleResourceReference(EmisUtils.GetQualifier(e, EventType.QualifierManufacturer)),
                ExpirationDate = Common.DateUtils.DateStringToFhirDate(EmisUtils.GetQualifier(e, EventType.QualifierExpiryDate), "dd-MMM-yyyy"),
            };

            immunization.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/notes", e.DescriptiveText));

            immunization.AddAssociatedEncounter(consultationId);
            return immunization;
        }

        private static Coding ProblemToCoding(ProblemType problem)
        {
            return new Coding
            {
                System = new Uri("http://www.e-mis.com/emisopen/MedicalRecord/Problem/ProblemStatus"),
                Code = problem.ProblemStatus.ToString(System.Globalization.CultureInfo.CurrentCulture),
                Display = EmisUtils.ProblemStatusAsText(problem.ProblemStatus)
            };
        }

        private static CodeableConcept SignificanceToCodeableConcept(ProblemType problem)
        {
            return FhirUtils.Severity(
                problem.Significance == 1,
                "http://www.e-mis.com/emisopen/MedicalRecord/Problem/Significance",
                problem.Significance.ToString(System.Globalization.CultureInfo.CurrentCulture),
                EmisUtils.SignificanceAsText(problem.Significance));

        }

        private static CodeableConcept CreateCodeableConcept(StringCodeType code, StringCodeType termId, String displayTerm)
        {
            // With no code value, the concept holds only the display text and no coding.
            if (string.IsNullOrEmpty(code?.Value))
                return FhirUtils.CreateCodeableConcept(displayTerm);


            // The scheme enum's name becomes the coding system text, and the map scheme and code
            // are passed alongside. A null result falls back to text only, just as an empty code
            // does.
            var concept = FhirUtils.CreateCodeableConcept(
                code.Scheme.ToString(), code.Value, code.Term, code.MapScheme, code.MapCode,
                displayTerm, UriKind.Relative);

            if (concept == null)
                return FhirUtils.CreateCodeableConcept(displayTerm);

            // A generic coding is added from the term id when there is one, otherwise from the
            // code, with the value converted by EmisCodeToReadCode in both cases.
            if(termId == null)
                FhirUtils.AddGenericFhirCoding(concept, code.Scheme.ToString(), CodeScheme.EmisCodeToReadCode(code.Value), code.Term);
            else
                FhirUtils.AddGenericFhirCoding(concept, termId.Scheme.ToString(), CodeScheme.EmisCodeToReadCode(termId.Value), termId.Term);

            // The mapped code is added as a further coding only when a MapCode exists. It reuses
            // the primary code's term.
            if (!String.IsNullOrEmpty(code.MapCode))
                FhirUtils.AddGenericFhirCoding(concept, code.MapScheme, code.MapCode, code.Term);

            return concept;
        }

        private static CodeableConcept CreateCodeableConcept(this AllergyType codedItem)
        {
            return codedItem != null ? CreateCodeableConcept(codedItem.Codes, null, codedItem.DisplayTerm) : null;
        }

        private static CodeableConcept CreateCodeableConcept(this CodedItemBaseType codedItem)
        {
            return codedItem != null ? CreateCodeableConcept(codedItem.Code, codedItem.TermID, codedItem.DisplayTerm) : null;
        }

        private static CodeableConcept CreateCodeableConcept(this PathologyTestType pathologyTest)
        {
            return pathologyTest != null ? CreateCodeableConcept(pathologyTest.Code, pathologyTest.TermID, pathologyTest.DisplayTerm) : null;
        }

        private static CodeableConcept CreateCodeableConcept(this InvestigationTypeBase investigation)
        {
            return investigation != null ? CreateCodeableConcept(investigation.Code, investigation.TermID, investigation.DisplayTerm) : null;
        }

        private static CodeableConcept CreateCodeableConcept(IntegerCodeType code)
        {
            if (string.IsNullOrEmpty(code?.Value))
                return null;

            // A value of "-1" with a map code uses only the mapped scheme and code, with no
            // secondary coding.
            if (code.Value == "-1" && code.MapCode != null)
            {
                return FhirUtils.CreateCodeableConceptWithPreferredScheme(
                    code.MapScheme, code.MapCode, code.Term, null, null, UriKind.Relative);
            }
            // A SNOMED mapping is preferred over the item's own code, which is kept as the
            // secondary coding. In every other case the item's own scheme and value come first and
            // the mapping is secondary.
            if (code.MapScheme == "SNOMED" && code.MapCode != null)
            {
                return FhirUtils.CreateCodeableConceptWithPreferredScheme(code.MapScheme, code.MapCode, code.Term, code.Scheme, 
                    code.Value, UriKind.Relative);
            }
            return FhirUtils.CreateCodeableConceptWithPreferredScheme(
                code.Scheme, code.Value, code.Term, code.MapScheme, code.MapCode, UriKind.Relative);
        }

        private static ResourceReference CreateResourceReference(MedicationTypeDrug drug)
        {
            if (drug?.Item == null)
                return null;

            // A mixture is named by its mixture name and a coded drug by its term. An item of any
            // other type gives null through the failed cast.
            var mixtureType = drug.Item as MixtureType;
            if (mixtureType == null)
                return IntegerCodeTypeToResource(drug.Item as IntegerCodeType);
            
            return EmisMixtureTypeToResource(mixtureType);
        }

        private static ResourceReference EmisMixtureTypeToResource(MixtureType item)
        {
            if (item != null)
            {
                return new ResourceReference()
                {
                    Display = item.MixtureName
                };
            }
            return null;
        }

        private static ResourceReference IntegerCodeTypeToResource(IntegerCodeType item)
        {
            if (item != null)
            {
                return new ResourceReference()
                {
                    Display = item.Term
                };
            }
            return null;
        }


        private static List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent> CreateDosageInstructionComponent(MedicationType m)
        {
            // Always returns a single-element list, even when Dosage is null, so the dosage text
            // is carried as free text only.
            return new List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent>()
            {
                new MedicationPrescription.MedicationPrescriptionDosageInstructionComponent()
                {
                    Text = m.Dosage
                },
            };
        }

        private static MedicationPrescription.MedicationPrescriptionStatus CreateMedicationPrescriptionStatus(MedicationType m)
        {
            return MedicationprescriptionStatusLookup[m.Status];
        }

        private static MedicationPrescription.MedicationPrescriptionDispenseComponent DispenseInformation(MedicationType m)
        {
            // Only a quantity greater than zero is kept. For example, 28 tablets gives a quantity
            // of 28 with the record's units, while 0 gives none.
            var quantity = !(m.Quantity > 0) ? null : new Quantity()
            {
                Value = Convert.ToDecimal(m.Quantity),
                Units = m.QuantityUnits,
            };

            // Authorised issues count as repeats only for REPEAT prescriptions, so an acute record
            // never reports repeats.
            var numberOfRepeats = m.PrescriptionType == MedicationTypePrescriptionType.REPEAT ? Common.Utils.NullableInt(m.AuthorisedIssue) : null;
                        
            // When there is neither a quantity nor a repeat count, the prescription gets no
            // dispense component at all rather than an empty one.
            return quantity == null && numberOfRepeats == null ? null : new MedicationPrescription.MedicationPrescriptionDispenseComponent()
            {
                NumberOfRepeatsAllowed = numberOfRepeats,
                Quantity = quantity
            };
        }

        /// <summary>
        /// The identity's DBID is used as the referenced id, and a null identity gives a null
        /// reference.
        /// </summary>
        private static ResourceReference CreateNameValueResourceReference(FhirResourceReference name, IdentType emisIdentifier)
        {
            if (emisIdentifier == null)
                return null;
            return FhirUtils.CreateNameValueResourceReference(name, emisIdentifier.DBID);
        }

        private static List<ResourceReference> CreateNameValueResourceReferenceAsList(FhirResourceReference name, IdentType emisIdentifier)
        {
            var reference = CreateNameValueResourceReference(name, emisIdentifier);
            
            // Returns null rather than an empty list, so a missing practitioner leaves the
            // property unset.
            if (reference == null)
                return null;

            return new List<ResourceReference>() { reference };
        }

        /// <summary>
        /// A null practitioner gives null. Otherwise the list has exactly one participant,
        /// referenced by DBID.
        /// </summary>
        public static List<Encounter.EncounterParticipantComponent> CreateParticipantList(this IdentType practitionerId)
        {
            if (practitionerId == null)
                return null;

            return new List<Encounter.EncounterParticipantComponent>()
            {
                new Encounter.EncounterParticipantComponent()
                {
                    Individual = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Practitioner, practitionerId.DBID)
                }
            };
        }

        /// <summary>
        /// A null location gives null. Otherwise the list has one location, referenced by DBID.
        /// </summary>
        public static List<Encounter.EncounterLocationComponent> CreateLocationList(this IdentType locationId)
        {
            if (locationId == null)
                return null;
            return new List<Encounter.EncounterLocationComponent>()
            {
                new Encounter.EncounterLocationComponent()
                {
                    Location = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Location, locationId.DBID)
                }
            };
        }

        public static ResourceEntry CreateResourceEntry(this Resource resource, IdentType emisEntryIdentifier)
        {
            // A null resource gives a null entry, so callers can pass builder results straight
            // through.
            if (resource == null)
                return null;
            
            // A resource with no Id takes the identifier's DBID, which changes the resource. The
            // identifier must then be non-null, because DBID is read without a check.
            if (string.IsNullOrEmpty(resource.Id))
                resource.Id = emisEntryIdentifier.DBID;

            return FhirUtils.CreateResourceEntry(resource);
        }

    }
}
