/*
 * Converts EMIS patient appointment XML into a FHIR Bundle of Appointment entries for one patient.
 * ToFhirPatientAppointmentBundle removes the namespace declarations and takes each Appointment
 * element. It maps the element through ToFhirResourceEntry and ToFhirAppointment and drops any
 * element that has no SlotID. The start is the Date content plus the StartTime minutes, converted
 * to UTC, and the end is the start plus Duration minutes. Participants are the patient as
 * attender, then one consultant per Holder in HolderList. No state is shared between calls, and
 * each call builds a new bundle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AdditionalFhirResources;
using Common;
using Hl7.Fhir.Model;
using Appointment = AdditionalFhirResources.Appointment;

namespace EmisAdapter.EmisFhir1
{
    public static class PatientAppointments
    {
        /// <summary>
        /// Null or empty XML yields an empty bundle rather than null, so callers always get a
        /// Bundle back.
        /// </summary>
        public static Bundle ToFhirPatientAppointmentBundle(this string appointmentXml, string patientId)
        {
            var bundle = EmptyBundle();

            if (string.IsNullOrEmpty(appointmentXml)) return bundle;

            // Strip the namespace declarations so the elements can be found without a namespace.
            appointmentXml = appointmentXml.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", string.Empty);

            // The query is lazy and runs during the loop below. Appointment elements whose SlotID
            // is missing map to null and are filtered out, so the bundle can hold fewer entries
            // than there are elements.
            var parsed = XmlExtensionMethods.Elements(appointmentXml, "Appointment")
                            .Select(element => element.ToFhirResourceEntry(patientId))
                            .Where(appointment => appointment != null);
            foreach (var appointment in parsed)
            {
                bundle.Entries.Add(appointment);
            }

            return bundle;
        }

        private static Bundle EmptyBundle()
        {
            // The title is fixed and the timestamp is the time of the call; the Id URI is the same
            // for every bundle.
            var bundle = new Bundle("EMIS patient appointments", FhirSystemTime.Now());
            bundle.Id = new System.Uri("http://galrifen.example/patientappointments");
            return bundle;
        }

        private static ResourceEntry ToFhirResourceEntry(this XElement element, string patientId)
        {
            // SlotID serves as the FHIR identifier, the entry id and the slot reference id. Empty
            // or missing SlotID returns null, which the bundle builder discards.
            var id = element.Content("SlotID");
            return string.IsNullOrEmpty(id) ? null : Fhir1.FhirUtils.CreateResourceEntry(element.ToFhirAppointment(id, patientId), id);
        }

        private static Appointment ToFhirAppointment(this XElement element, string id, string patientId)
        {
            // A start of DateTimeOffset.MinValue marks an unparsed date, and CalculateEnd then
            // copies that value to End as well.
            var start = Start(element.Content("Date"), element.Content("StartTime"));

            return new Appointment
            {
                Identifier = Fhir1.FhirUtils.CreateIdentifierList("http://www.e-mis.com/emisopen/MedicalRecord/Slot/Id", id),
                Reason = Fhir1.FhirUtils.CreateCodeableConcept(element.Content("Reason")),
                Status = Appointment.AppointmentStatus.Booked,
                Start = new Instant(start),
                End = new Instant(CalculateEnd(start, element.ContentAsInteger("Duration"))),
                Slot = SlotReferenceList(id, element.Content("SessionName")),
                Comment = Item(element, "Notes"),
                Participant = Participants(patientId, element.Element("HolderList"))
            };
        }

        // Only include it if the element has content
        private static string Item(this XElement element, string name)
        {
            var content = element.Content(name);
            return string.IsNullOrEmpty(content) ? null : content;
        }

        private static DateTimeOffset Start(string date, string time)
        {
            // DateTime.MinValue is treated as the result for a date that could not be read, so
            // StartTime is only added to a real date.
            var start = date.DefaultDateStringToDate();
            if (start != DateTime.MinValue)
            {
                // For example, StartTime "09:30" adds 570 minutes to the parsed date.
                start = start.AddMinutes(time.Minutes());
            }
            // The local date and time are converted to UTC using the machine's time zone; MinValue
            // passes through, as no offset can be taken from it.
            return start == DateTime.MinValue ? DateTimeOffset.MinValue : new DateTimeOffset(start).ToUniversalTime();
        }

        public static int Minutes(this string time)
        {
            // Only the exact "hh:mm" form is accepted. Null or any other text gives 0 minutes, so
            // the start falls on the date itself.
            if (!TimeSpan.TryParseExact(time, "hh\\:mm", null, out var result)) return 0;
            try
            {
                return (int)result.TotalMinutes;
            }
            catch (OverflowException)
            {
                return 0;
            }
        }

        private static DateTimeOffset CalculateEnd(DateTimeOffset start, int? duration)
        {
            // For example, a start of 09:30 with Duration 15 ends at 09:45. A missing Duration
            // gives an end equal to the start.
            return start == DateTimeOffset.MinValue ? start : start.AddMinutes(duration ?? 0);
        }

        private static List<ResourceReference> SlotReferenceList(string id, string display)
        {
            ResourceReference item = Fhir1.FhirUtils.CreateNameValueResourceReference(FhirResourceReference.AppointmentSlot, id, display);
            // When no reference can be built, Slot is left null rather than set to an empty list.
            return item == null ? null : new List<ResourceReference> { item };
        }

        private static List<AppointmentParticipantComponent> Participants(string patientId, XContainer holderList)
        {
            // Without a patient id the appointment gets no participants at all, even when holders
            // are present.
            if (string.IsNullOrEmpty(patientId)) return null;
            var participants = new List<AppointmentParticipantComponent>
            {
                new AppointmentParticipantComponent
                {
                    Type = AttenderType(),
                    Actor = Fhir1.FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patientId, null),
                    Status = AppointmentParticipantComponent.ParticipantStatus.Accepted,
                }
            };
            // Consultants follow the patient in list order. With no HolderList, the patient is the
            // only participant.
            if (holderList != null) participants.AddRange(holderList.Elements("Holder").Select(ConsultantParticipant));
            return participants;
        }

        private static AppointmentParticipantComponent ConsultantParticipant(XElement holder)
        {
            var participant = new AppointmentParticipantComponent();

            participant.Type = ConsultantType();
            // The actor is a plain display reference built from the holder's name parts joined by
            // spaces. A missing part leaves an empty slot between the spaces.
            participant.Actor = Fhir1.FhirUtils.SimpleResourceReference(string.Join(" ", CreateName(holder)));
            participant.Status = AppointmentParticipantComponent.ParticipantStatus.Accepted;
            return participant;
        }

        private static string CreateName(XElement element)
        {
            return string.Join(" ", element.Content("Title"), element.Content("FirstNames"), element.Content("LastName"));
        }

        private static List<CodeableConcept> AttenderType()
        {
            // This is the HL7 v3 ParticipationType code for attender, used for the patient.
            return new List<CodeableConcept> { Fhir1.FhirUtils.CreateCodeableConcept("http://hl7.org/fhir/v3/ParticipationType", "ATND", "attender", UriKind.Absolute) };
        }
        private static List<CodeableConcept> ConsultantType()
        {
            // This is the HL7 v3 ParticipationType code for consultant, used for each holder.
            return new List<CodeableConcept> { Fhir1.FhirUtils.CreateCodeableConcept("http://hl7.org/fhir/v3/ParticipationType", "CON", "consultant", UriKind.Absolute) };
        }
    }
}
