/*
 * Converts EMIS data into FHIR STU3 resources through extension methods. Coded items,
 * investigations and pathology tests become CodeableConcepts, and identifiers become references.
 * Medication requests and observations gain extensions. Session, slot and appointment XML elements
 * become Schedule, Slot, Appointment and ValueSet resources. Resource construction goes through
 * FhirUtils3 helpers, and the methods here choose which fields and code schemes feed them. The two
 * XML appointment paths share one private builder, so they get the same identifier system, times
 * and service type. Most converters return null rather than an empty list when nothing usable is
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Hl7.Fhir.Model;
using Common;

using Appointment = Hl7.Fhir.Model.Appointment;
using FhirUtils3 = Fhir3.FhirUtils3;

namespace EmisAdapter.EmisFhir3
{
    public static class EmisExtensions
    {
        /// <summary>
        /// A recorded date equal to this value is treated as no date, so AddRecordedDateExtension
        /// adds nothing for it.
        /// </summary>
        private const string BlankDate = "30/12/1899";

        #region CodeableConcept
        /// <summary>
        /// When Code is missing, this builds a text-only concept from DisplayTerm, falling back to
        /// DescriptiveText. Otherwise it delegates to the StringCodeType overload, where a non-null
        /// TermID takes precedence over Code for the coding.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(this CodedItemBaseType codedItem)
        {
            if (codedItem == null) return null;

            return codedItem.Code == null
                ? FhirUtils3.CreateCodeableConcept(text: codedItem.DisplayTerm ?? codedItem.DescriptiveText)
                : CreateCodeableConcept(codedItem.Code, codedItem.TermID, codedItem.DisplayTerm);
        }

        /// <summary>
        /// Follows the same rules as the coded-item overload: text from DisplayTerm or
        /// DescriptiveText when uncoded, else a coding from TermID if present, otherwise from Code.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(this InvestigationType investigation)
        {
            if (investigation == null) return null;

            return investigation.Code == null 
                ? FhirUtils3.CreateCodeableConcept(text: investigation.DisplayTerm ?? investigation.DescriptiveText) 
                : CreateCodeableConcept(investigation.Code, investigation.TermID, investigation.DisplayTerm);
        }

        /// <summary>
        /// Unlike the investigation overload, the uncoded fallback uses only DisplayTerm, with no
        /// DescriptiveText fallback.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(this PathologyInvestigationType investigation)
        {
            if (investigation == null) return null;

            return investigation.Code == null 
                ? FhirUtils3.CreateCodeableConcept(text: investigation.DisplayTerm) 
                : CreateCodeableConcept(investigation.Code, investigation.TermID, investigation.DisplayTerm);
        }

        /// <summary>
        /// Pathology tests follow the pathology investigation rule: DisplayTerm is the only text
        /// source when uncoded.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(this PathologyTestType test)
        {
            if (test == null) return null;

            return test.Code == null 
                ? FhirUtils3.CreateCodeableConcept(text: test.DisplayTerm) 
                : CreateCodeableConcept(test.Code, test.TermID, test.DisplayTerm);
        }

        /// <summary>
        /// Wraps the single concept in a list, and returns null rather than an empty list when the
        /// code is absent or has no value.
        /// </summary>
        public static List<CodeableConcept> CreateCodeableConceptList(
            this StringCodeType code, 
            StringCodeType termId = null,
            string displayTerm = null)
        {
            var codeableConcept = CreateCodeableConcept(code, termId, displayTerm);

            return codeableConcept != null 
                ? new List<CodeableConcept>{ codeableConcept }
                : null;
        }

        /// <summary>
        /// Returns null when the code or its Value is null or empty. When termId is supplied, its
        /// scheme, value, term and mapping replace those of code entirely, and only displayTerm is
        /// shared; code then serves only as the presence check. Values pass through
        /// CodeScheme.EmisCodeToReadCode before use.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(
            this StringCodeType code, 
            StringCodeType termId = null,
            string displayTerm = null)
        {
            if (string.IsNullOrEmpty(code?.Value)) return null;

            return termId == null
                ? FhirUtils3.CreateCodeableConcept(
                    code.Scheme.ToString(),
                    CodeScheme.EmisCodeToReadCode(code.Value),
                    code.Term,
                    code.MapScheme,
                    code.MapCode,
                    displayTerm)
                : FhirUtils3.CreateCodeableConcept(
                    termId.Scheme.ToString(),
                    CodeScheme.EmisCodeToReadCode(termId.Value),
                    termId.Term,
                    termId.MapScheme,
                    termId.MapCode,
                    displayTerm);
        }

        /// <summary>
        /// Chooses which code becomes the primary coding. A Value of "-1" with a MapCode yields
        /// only the mapped code. A SNOMED map with a MapCode puts the mapped code first and passes
        /// the original scheme and value as the trailing pair. Otherwise the original code leads,
        /// with the map as the trailing pair. The -1 test runs first, so a -1 value with a SNOMED
        /// map never carries the -1 code.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(this IntegerCodeType code)
        {
            if (string.IsNullOrEmpty(code?.Value)) return null;

            if (code.Value == "-1" && code.MapCode != null)
            {
                return FhirUtils3.CreateCodeableConcept(
                    code.MapScheme,
                    code.MapCode,
                    code.Term);
            }

            if (code.MapScheme == "SNOMED" && code.MapCode != null)
            {
                return FhirUtils3.CreateCodeableConcept(
                    code.MapScheme,
                    code.MapCode,
                    code.Term,
                    code.Scheme,
                    code.Value);
            }
            return FhirUtils3.CreateCodeableConcept(
                code.Scheme,
                code.Value,
                code.Term,
                code.MapScheme,
                code.MapCode);
        }
        #endregion

        #region Reference
        /// <summary>
        /// Returns null rather than an empty list when emisIdentifier is null, because
        /// ResourceReference yields null in that case.
        /// </summary>
        public static List<ResourceReference> ResourceReferenceAsList(this IdentType emisIdentifier, FhirResourceReference name)
        {
            var resourceReference = emisIdentifier.ResourceReference(name);
            return resourceReference != null 
                ? new List<ResourceReference> {resourceReference}
                : null;
        }

        /// <summary>
        /// The reference is built from the identifier's DBID and the given resource name.
        /// </summary>
        public static ResourceReference ResourceReference(this IdentType emisIdentifier, FhirResourceReference name) =>
            emisIdentifier == null ? null : FhirUtils3.ResourceReference(name, emisIdentifier.DBID);
        #endregion

        /// <summary>
        /// Adds the CareConnect date-recorded extension. Null, empty or blank-sentinel dates add
        /// nothing, and so does a null target. The date string is converted from the EMIS default
        /// format before being wrapped in FhirDateTime.
        /// </summary>
        public static void AddRecordedDateExtension(this IExtendable extendable, string date)
        {
            if (string.IsNullOrEmpty(date) || date == BlankDate) return;

            if (extendable != null)
                FhirUtils3.TryAddExtension(
                    extendable,
                    "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-DateRecorded-1",
                    new FhirDateTime(DateUtils.ConvertDefaultDateToFhirDate(date)));
        }

        /// <summary>
        /// Only REPEAT prescriptions get the repeat-information extension. The allowed repeat count
        /// is read from the request's DispenseRequest, so that must be filled in before this call
        /// or the count is passed as null. Issue count and review date come from the EMIS
        /// medication.
        /// </summary>
        public static void AddRepeatInformationExtension(this MedicationRequest medicationRequest, MedicationType m)
        {
            if (medicationRequest == null || m == null) return;

            if (m.PrescriptionType != MedicationTypePrescriptionType.REPEAT) return;

            FhirUtils3.AddCareConnectRepeatInfoExtension(
                medicationRequest,
                medicationRequest?.DispenseRequest?.NumberOfRepeatsAllowed,
                Utils.NullableInt(m.IssueCount),
                DateUtils.DefaultDateStringToDate(m.RxReviewDate));
        }

        /// <summary>
        /// Returns null when the text does not parse as a decimal; decimal.TryParse uses the
        /// current culture. Units are copied as given, including null.
        /// </summary>
        public static SimpleQuantity ToSimpleQuantity(this string value, string units = null)
        {
            if (!decimal.TryParse(value, out var val)) return null;

            var q = new SimpleQuantity();
            q.Value = val;
            q.Unit = units;
            return q;
        }

        /// <summary>
        /// Convert.ToDecimal throws OverflowException for doubles outside the decimal range, for
        /// example 1e30. The catch turns that into a null result.
        /// </summary>
        public static SimpleQuantity ToSimpleQuantity(this double value, string units = null)
        {
            try
            {
                var q = new SimpleQuantity();
                q.Value = Convert.ToDecimal(value);
                q.Unit = units;
                return q;
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps value, units and comparison operator, with the operator translated by
        /// FhirUtils3.ToQuantityComparator. Exceptions from Convert.ToDecimal are not caught here
        /// and reach the caller.
        /// </summary>
        public static Quantity ToQuantity(this NumericValueType numericValue)
        {
            if (numericValue == null) return null;

            var quantity = new Quantity();
            quantity.Value = Convert.ToDecimal(numericValue.Value);
            quantity.Unit = numericValue.Units;
            quantity.Comparator = FhirUtils3.ToQuantityComparator(numericValue.Operator);

            return quantity;
        }

        /// <summary>
        /// Maps an EMIS abnormal flag to an HL7 v2 table 0078 interpretation. Null, empty and "0"
        /// give null. Matching is case-insensitive, so "hi" gives H/High. Any other value, such as
        /// "X", becomes a text-only concept that keeps the original casing.
        /// </summary>
        public static CodeableConcept ToAbnormalCode(this string abnormal)
        {
            if (string.IsNullOrEmpty(abnormal)) return null;

            if (abnormal == "0") return null;

            switch (abnormal.ToUpperInvariant())
            {
                case "1":
                    return FhirUtils3.CreateCodeableConcept("http://hl7.org/fhir/v2/0078", "A", "Abnormal");
                case "HI":
                    return FhirUtils3.CreateCodeableConcept("http://hl7.org/fhir/v2/0078", "H", "High");
                case "LO":
                    return FhirUtils3.CreateCodeableConcept("http://hl7.org/fhir/v2/0078", "L", "Low");
                default:
                    return FhirUtils3.CreateCodeableConcept(text: abnormal);
            }
        }

        #region Annotation
        /// <summary>
        /// Uses the indexed Select overload, so each annotation's id records its zero-based
        /// position in the original list even after empty comments are dropped. For example,
        /// [empty, "abc"] gives a single annotation with ElementId "EDIComment 1". Returns null
        /// when no comment has text.
        /// </summary>
        public static List<Annotation> ToAnnotationList(this List<EDIComment> comments)
        {
            if (comments == null || comments.Count == 0) return null;

            var annotations = comments.Select(ToAnnotation).Where(a => a != null).ToList();
            return annotations.Count != 0 ? annotations : null;
        }

        /// <summary>
        /// Comments with null or empty FTX yield null, and the caller filters those out.
        /// </summary>
        private static Annotation ToAnnotation(this EDIComment comment, int index)
        {
            if (string.IsNullOrEmpty(comment?.FTX)) return null;

            var annotation = new Annotation();
            annotation.ElementId= $"EDIComment {index}";
            annotation.Text = comment.FTX;
            return annotation;
        }

        /// <summary>
        /// Each lab comment with text becomes its own annotation extension on the observation, in
        /// list order. Nothing is added when the list is empty or when no comment has text.
        /// </summary>
        public static void AddLabCommentsAsExtension(this Observation observation, List<EDIComment> labComments)
        {
            if (labComments == null || labComments.Count == 0) return;

            labComments.ToAnnotationList()?.ForEach(
                annotation => FhirUtils3.TryAddExtension(
                    observation,
                    "http://fhir.mireto.com/annotation",
                    annotation));
        }
        #endregion

        #region ValueSet
        /// <summary>
        /// Builds a ValueSet with one include under the EMIS slot-type system. Non-bookable types
        /// and types without an ID are dropped, so the concept list may be empty but is never null.
        /// </summary>
        public static ValueSet ToValueSet(this IEnumerable<XElement> slotTypes)
        {
            var concepts = slotTypes.Where(IsBookableSlot)
                .Select(ToConceptReferenceComponent)
                .Where(item => item != null)
                .ToList();

            var valueSet = new ValueSet();
            valueSet.Name = "slotType";
            valueSet.Title = "Appointment slot types";
            valueSet.Status = PublicationStatus.Active;
            valueSet.Description = new Markdown("Emis appointment slot types");
            valueSet.Compose = new ValueSet.ComposeComponent
                    {
                        Include = new List<ValueSet.ConceptSetComponent>
                        {
                            new ValueSet.ConceptSetComponent
                            {
                                System = "http://www.e-mis.com/emisopen/MedicalRecord/Slot/Type",
                                Concept = concepts
                            }
                        }
                    };
            return valueSet;
        }

        /// <summary>
        /// Any Bookable value other than "false", compared case-insensitively, counts as bookable.
        /// So "FALSE" excludes a type, while "no" keeps it.
        /// </summary>
        private static bool IsBookableSlot(XElement slotType)
        {
            return slotType.Content("Bookable").ToLowerInvariant() != "false";
        }

        private static ValueSet.ConceptReferenceComponent ToConceptReferenceComponent(this XElement slotType)
        {
            var id = slotType.Content("ID");
            if (string.IsNullOrEmpty(id)) return null;

            var display = slotType.Content("Display");
            // An empty display is normalised to null so the concept carries no empty display
            // string.
            if (display == string.Empty) display = null;

            return new ValueSet.ConceptReferenceComponent
                    {
                        Code = id,
                        Display = display
                    };
        }
        #endregion

        #region Session
        /// <summary>
        /// The session DBID serves as both resource id and identifier value. The actor is a
        /// display-only reference whose text comes from ScheduleHolder. The planning horizon is
        /// built from the session's Date with its StartTime and EndTime.
        /// </summary>
        public static Schedule ToSchedule(this XElement session)
        {
            var identifier = session.Content("DBID");

            var schedule = new Schedule();
            schedule.Id = identifier;
            schedule.Identifier = FhirUtils3.CreateBasicIdentifierList("http://www.e-mis.com/emisopen/MedicalRecord/AppointmentSession/Id", identifier);
            schedule.Actor = FhirUtils3.SimpleResourceReferenceAsList(session.ScheduleHolder());
            schedule.PlanningHorizon =
                FhirUtils3.CreatePeriodFromDefaultDateFormat(
                    session.Content("Date"),
                    session.Content("StartTime"),
                    session.Content("EndTime"));

            return schedule;
        }

        /// <summary>
        /// Builds "&lt;session name&gt; with &lt;holder&gt; at &lt;site name&gt;" from the first
        /// holder only, the same shape ScheduleParams builds for its display text. A missing holder
        /// or site leaves blanks rather than failing, because the null-conditional calls yield
        /// nulls that interpolate as empty.
        /// </summary>
        private static string ScheduleHolder(this XElement session)
        {
            var sessionName = session.Content("Name");
            var holder = session.Element("HolderList")?.Elements("Holder").FirstOrDefault();
            var site = session.Element("Site");

            var siteName = site?.Content("Name");
            return $"{sessionName} with {HolderName(holder)} at {siteName}";
        }

        /// <summary>
        /// Parts are joined by single spaces without trimming, so a missing title leaves a leading
        /// space.
        /// </summary>
        private static string HolderName(XElement holder)
        {
            return $"{holder?.Content("Title")} {holder?.Content("FirstNames")} {holder?.Content("LastName")}";
        }
        #endregion

        #region Slot
        /// <summary>
        /// Start combines the schedule's date string with the slot's StartTime, and End adds
        /// SlotLength minutes: a 09:00 start with length 15 ends at 09:15. An unparsable length
        /// leaves slotLength at 0, which makes End equal Start. The schedule reference uses the
        /// ScheduleInfo id and display.
        /// </summary>
        public static Slot ToSlot(this XElement slotElement, ScheduleInfo scheduleInfo)
        {
            var id = slotElement.Content("DBID");

            var slotDateTime =
                DateUtils.DefaultDateTimeStringToDateTime(scheduleInfo.DateStr, slotElement.Content("StartTime"));
            
            int.TryParse(slotElement.Content("SlotLength"), out var slotLength);

            var slot = new Slot();
            slot.Id = id;
            slot.Identifier = FhirUtils3.CreateBasicIdentifierList("http://www.e-mis.com/emisopen/MedicalRecord/Slot/Id", id);
            slot.ServiceType = slotElement.Element("Type").SlotTypeAsCodeableConceptList();
            slot.Schedule = FhirUtils3.IdentifierAsResourceReference(scheduleInfo.Id, scheduleInfo.Display);
            slot.Status = slotElement.Content("Status").SlotStatusToFreeBusyType();
            slot.Start = slotDateTime;
            slot.End = slotDateTime.AddMinutes(slotLength);

            return slot;
        }
        #endregion

        #region Appointment
        /// <summary>
        /// Uses SlotID as the appointment id and always sets status to Booked. The element's own
        /// Date and Duration give the times, and SessionName labels the slot reference.
        /// Participants are the holders as consultants, followed by the patient as attender.
        /// </summary>
        public static Appointment ToAppointment(this XElement appointmentElement, string patientId)
        {
            var holderList = appointmentElement
                .Element("HolderList")
                ?.Elements("Holder");

            var appointment = appointmentElement.ToAppointment(
                appointmentElement.Content("SlotID"),
                Appointment.AppointmentStatus.Booked,
                appointmentElement.Content("Date"),
                appointmentElement.Content("SessionName"),
                appointmentElement.Content("Duration"));

            appointment.Participant = holderList.AppointmentHolderList(patientId);
            return appointment;
        }

        /// <summary>
        /// Holders become consultant participants, and the patient attender is appended last when
        /// FhirUtils3.ToParticipant returns one. A missing holder list still allows a patient-only
        /// result. Null is returned only when neither source yields a participant.
        /// </summary>
        private static List<Appointment.ParticipantComponent> AppointmentHolderList(
            this IEnumerable<XElement> holderList,
            string patientId)
        {
            var participants = holderList?.Select(ToConsultantParticipant)
                               .Where(e => e != null)
                               .ToList() 
                               ?? new List<Appointment.ParticipantComponent>();
                
            var patientParticipant = FhirUtils3.ToParticipant(patientId, role: "ATND", fhirRoleName: "attender");
            if (patientParticipant != null)
            {
                participants.Add(patientParticipant);
            }

            return participants.Count != 0
                ? participants
                : null;
        }
        
        # region Slot -> Appointment
        /// <summary>
        /// Takes the date and slot display from scheduleInfo. Statuses that map to Proposed,
        /// including "Slot Available" and any unlisted status, return null, so free slots produce
        /// no appointment. Patients become attenders. The raw EMIS status is kept as a code
        /// extension, preserving distinctions lost where several EMIS statuses map to one FHIR
        /// status.
        /// </summary>
        public static Appointment ToAppointment(this XElement slotElement, ScheduleInfo scheduleInfo)
        {
            var slotStatus = slotElement.Content("Status");
            var appointmentStatus = slotStatus.SlotStatusToAppointmentStatus();
            if (appointmentStatus == Appointment.AppointmentStatus.Proposed) return null;

            var patientList = slotElement.Element("PatientList")?.Elements("Patient");

            var appointment = slotElement.ToAppointment(
                slotElement.Content("DBID"),
                appointmentStatus,
                scheduleInfo.DateStr,
                scheduleInfo.Display,
                slotElement.Content("SlotLength"));

            appointment.Participant = patientList.AppointmentPatientList();

            FhirUtils3.TryAddExtensionAsCode(appointment, "http://fhir.mireto.com/appointmentStatus", slotStatus);

            return appointment;
        }
        #endregion

        /// <summary>
        /// Both ToAppointment overloads use this builder, so each uses the Slot Id identifier
        /// system with the given id. Start comes from the date string and the element's StartTime.
        /// End and MinutesDuration both use the parsed length, which is 0 when unparsable. Reason
        /// and Notes pass through CleanXmlString first.
        /// </summary>
        private static Appointment ToAppointment(
            this XElement element,
            string id,
            Appointment.AppointmentStatus status,
            string date,
            string sessionName,
            string slotLengthStr)
        {
            var slotDateTime =
                DateUtils.DefaultDateTimeStringToDateTime(date, element.Content("StartTime"));

            int.TryParse(slotLengthStr, out var slotLength);

            var appointment = new Appointment();
            appointment.Id = id;
            appointment.Identifier = FhirUtils3.CreateBasicIdentifierList("http://www.e-mis.com/emisopen/MedicalRecord/Slot/Id", id);
            appointment.Status = status;
            appointment.ServiceType = element.Element("Type").SlotTypeAsCodeableConceptList();
            appointment.Reason = FhirUtils3.CreateCodeableConceptList(element.Content("Reason").CleanXmlString(), true);
            appointment.Start = slotDateTime;
            appointment.End = slotDateTime.AddMinutes(slotLength);
            appointment.MinutesDuration = slotLength;
            appointment.Slot = FhirUtils3.IdentifierAsResourceReferenceList(id, sessionName);
            appointment.Comment = element.Content("Notes").CleanXmlString();

            return appointment;
        }

        /// <summary>
        /// A missing Type element gives null; otherwise TypeID and Description become a coding in
        /// the EMIS slot-type system.
        /// </summary>
        private static List<CodeableConcept> SlotTypeAsCodeableConceptList(this XElement slotType)
            => slotType == null
                ? null
                : FhirUtils3.CreateCodeableConceptList(
                    "http://www.e-mis.com/emisopen/MedicalRecord/Slot/Type",
                    slotType.Content("TypeID"),
                    slotType.Content("Description"));

        /// <summary>
        /// Matching is exact and case-sensitive. "Slot Available" is free and the listed booked or
        /// attended states are busy. Every other value, including null and statuses such as "Start
        /// Call", becomes BusyUnavailable.
        /// </summary>
        private static Slot.SlotStatus? SlotStatusToFreeBusyType(this string status)
        {
            switch (status)
            {
                case "Slot Available":
                    return Slot.SlotStatus.Free;
                case "Booked":
                case "Arrived":
                case "Send In":
                case "Quiet Send In":
                case "DNA":
                case "Walked Out":
                case "Left":
                case "Visited":
                    return Slot.SlotStatus.Busy;
                default:
                    return Slot.SlotStatus.BusyUnavailable;
            }
        }

        /// <summary>
        /// Proposed is the fallback for unlisted statuses, and the slot-to-appointment overload
        /// treats it as meaning no appointment.
        /// </summary>
        private static Appointment.AppointmentStatus SlotStatusToAppointmentStatus(this string status)
        {
            switch (status)
            {
                case "Booked":
                    return Appointment.AppointmentStatus.Booked;
                case "Arrived":
                case "Send In":
                case "Quiet Send In":
                case "Start Call":
                    return Appointment.AppointmentStatus.Arrived;
                case "DNA":
                case "Walked Out":
                case "Telephone - Not In":
                case "Visited - Not In":
                    return Appointment.AppointmentStatus.Noshow;
                case "Left":
                case "Visited":
                case "Telephone - Complete":
                    return Appointment.AppointmentStatus.Fulfilled;
                default:
                    return Appointment.AppointmentStatus.Proposed;
            }
        }

        /// <summary>
        /// Returns null for null or empty input. CRLF is replaced before a lone LF, so a Windows
        /// line break becomes one space, not two. Double quotes become backticks.
        /// </summary>
        private static string CleanXmlString(this string s) 
            => string.IsNullOrEmpty(s) ? null : s.Replace("#xA;&#xD;", " ").Replace("\r\n", " ").Replace("\n", " ").Replace("\"", "`");

    /// <summary>
    /// Returns null for a missing patient list or when no patient yields a participant.
    /// </summary>
    private static List<Appointment.ParticipantComponent> AppointmentPatientList(
            this IEnumerable<XElement> patientList)
        {
            var participants = patientList?.Select(ToAttenderParticipant)
                .Where(e => e != null)
                .ToList();
            return participants != null && participants.Count != 0
                ? participants
                : null;
        }

        /// <summary>
        /// Patients are attenders with role code ATND, labelled by FullName.
        /// </summary>
        private static Appointment.ParticipantComponent ToAttenderParticipant(this XElement patientElement) 
            => FhirUtils3.ToParticipant(
                patientElement.Content("DBID"),
                patientElement.Content("FullName"),
                role: "ATND",
                fhirRoleName: "attender");

        /// <summary>
        /// Holders are consultants with role code CON, labelled in the same title, first names and
        /// last name format used for schedule names.
        /// </summary>
        private static Appointment.ParticipantComponent ToConsultantParticipant(this XElement holderElement) =>
            FhirUtils3.ToParticipant(
                holderElement.Content("DBID"),
                HolderName(holderElement),
                role: "CON",
                fhirRoleName: "consultant");
        #endregion

        /// <summary>
        /// Looks for a coding in the requested scheme, then falls back to READ2. When READ2 itself
        /// was requested and not found, it returns null without repeating the lookup. Uncoded
        /// concepts give null. For scheme "SNOMED" with only a READ2 coding present, the READ2
        /// coding is returned.
        /// </summary>
        public static Coding PreferredCoding(this CodeableConcept codeableConcept, string scheme)
        {
            if (FhirUtils3.IsNotCoded(codeableConcept)) return null;

            var code = FhirUtils3.FindPreferredScheme(codeableConcept, scheme);
            if (code != null)
                return code;

            if (scheme == "READ2")
                return null;

            return FhirUtils3.FindPreferredScheme(codeableConcept, "READ2");
        }
    }
}
