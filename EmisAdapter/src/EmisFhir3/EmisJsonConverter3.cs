/*
 * Provides the same conversions as EmisJsonConverter1 through the Fhir3 model and its
 * ToJson/ToResource extension methods. Appointment data is built in code rather than by XSLT. Each
 * public list method passes a bundle builder to BundleFromXmlList, which strips namespace
 * declarations and handles empty input. Each builder calls ProcessXmlList with a list name, an
 * item name and a per-element create function, and every non-null result becomes a bundle entry.
 */
using System;
using Hl7.Fhir.Model;
using Common;
using System.Linq;
using Fhir3;
using System.Collections.Generic;
using System.Xml.Linq;
using Task = System.Threading.Tasks.Task;


namespace EmisAdapter.EmisFhir3
{
    public partial class EmisJsonConverter3 : JsonConverter3, IEmisXmlConverter
    {
        /// <summary>
        /// Sets which coding preference and adapter flag MedicalRecordFromBundle passes to
        /// ConsultationOptions.
        /// </summary>
        public IClinicalSystemAdapter ClinicalSystemAdapter { get; set; }

        public string FromMatchedPatients(string matchedPatientsXml, string checkMatchesNhsNumber)
        {
            if (string.IsNullOrEmpty(matchedPatientsXml))
            {
                return string.Empty;
            }

            // Rewrites a bare root tag into one that declares the namespaces. The 16 characters
            // removed are exactly "<PatientMatches>".
            if (matchedPatientsXml.StartsWith("<PatientMatches>"))
            {
                matchedPatientsXml = "<PatientMatches xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\">"
                                   + matchedPatientsXml.Remove(0, 16);
            }

            var fhirBundle = Utils.DeserialiseXml<PatientMatches>(matchedPatientsXml).ToFhir3Bundle(checkMatchesNhsNumber);
            return fhirBundle.ToJson();
        }

        public string FromMedicalRecord(string medicalRecordXml, IClinicalSystemSession session, string demographics = null)
        {
            if (string.IsNullOrEmpty(medicalRecordXml))
            {
                return string.Empty;
            }

            var medicalRecord = Utils.DeserialiseXml<MedicalRecordType>(medicalRecordXml);
            // The demographics swap and both clean-up steps change the record in place before
            // conversion.
            medicalRecord.SwapDemographics(demographics);
            medicalRecord.RemoveDuplicateAcuteIssues();
            medicalRecord.FixDuplicateUsers();
            var fhirBundle = medicalRecord.ToFhir3Bundle(session as ClinicalSystemSession);
            return fhirBundle.ToJson();
        }

        public string ToMedicalRecord(IUser user, string data, string operation)
        {
            // The raw JSON is parsed into a Bundle before the operation is applied. An empty
            // result returns null.
            var bundle = Fhir3Precis.ApplyOperation(data.ToBundle(), operation);
            if (bundle.Entry.IsNullOrEmpty())
            {
                return null;
            }

            var medicalRecord = MedicalRecordFromBundle(user as User, bundle);
            return medicalRecord.SerialiseObjectToXml();
        }

        private MedicalRecordType MedicalRecordFromBundle(User user, Bundle bundle)
        {
            // PreferredCoding is null for adapters that are not EmisAdapterCommon.
            var preferredCoding = (ClinicalSystemAdapter as EmisAdapterCommon)?.ConnectionSettings.PreferredCoding;
            var options = ConsultationOptions.Create(user, ClinicalSystemAdapter is EmisWebAdapter, preferredCoding);
            var condition = bundle.GetSingleCondition();
            // A single condition selects the condition path. Otherwise the whole bundle is
            // converted.
            return condition == null ? MedicalRecordType.FromFhir3Bundle(options, bundle) : MedicalRecordType.FromFhir3Condition(options, condition);
        }

        public string FromAppointmentSlotTypeList(string appointmentConfigXml)
        {
            var slotTypeList = appointmentConfigXml.Fragment("SlotTypeList");
            if (!string.IsNullOrEmpty(slotTypeList))
            {
                // Returns an empty string when the configuration has no SlotTypeList.
                var valueSet = slotTypeList.Elements("SlotType").ToValueSet();
                return valueSet.ToJson();
            }
            return string.Empty;
        }

        public string FromPatientAppointments(string xml, string patientId)
        {
            return BundleFromXmlList(PatientAppointmentBundle, xml, patientId);
        }

        public string ScheduleFromAppointmentSessionList(string xml, DateTime date)
        {
            return BundleFromXmlList(ScheduleBundle, xml, date);
        }

        public string SlotFromSlotList(string xml, ScheduleInfo scheduleInfo)
        {
            return BundleFromXmlList(SlotBundle, xml, scheduleInfo);
        }

        public string AppointmentFromSlotList(string xml, ScheduleInfo scheduleInfo)
        {
            return BundleFromXmlList(AppointmentBundle, xml, scheduleInfo);
        }

        /// <summary>
        /// Only a Slot fills the parameters here. Any other resource goes to the Appointment
        /// overload, as null when the cast fails. The resource is returned re-serialised.
        /// </summary>
        public string GetAppointmentInfo(string json, out AppointmentParams appointmentParams)
        {
            appointmentParams = new AppointmentParams();
            var resource = json.ToResource();
            if (resource is Slot)
            {
                GetAppointmentInfo(resource as Slot, appointmentParams);
            }
            else
            {
                GetAppointmentInfo(resource as Appointment, appointmentParams);
            }
            return resource.ToJson();
        }

        /// <summary>
        /// Reads the slot type from the first ServiceType entry, taking its first coding's code and
        /// its text. Missing parts give null.
        /// </summary>
        private static void GetAppointmentInfo(Slot slot, AppointmentParams appointmentParams)
        {
            if (slot == null)
            {
                return;
            }
            appointmentParams.SlotId = slot.Identifier?.FirstOrDefault()?.Value;
            appointmentParams.SlotType = slot.ServiceType?.FirstOrDefault()?.Coding?.FirstOrDefault()?.Code;
            appointmentParams.SlotDescription = slot.ServiceType?.FirstOrDefault()?.Text;
        }

        /// <summary>
        /// Removes that exact namespace-declaration string, in that attribute order and spacing, so
        /// that lookups by unqualified element names can match. Null or empty XML produces an empty
        /// bundle without calling fn.
        /// </summary>
        public string BundleFromXmlList(Func<string, object, Bundle> fn, string xml, object argument)
        {
            xml = xml?.Replace(
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"",
                string.Empty);
            var bundle = string.IsNullOrEmpty(xml) ? FhirUtils3.EmptyBundle("Emis") : fn(xml, argument);
            return bundle.ToJson();
        }

        private static Bundle PatientAppointmentBundle(string xml, object patientId)
        {
            return ProcessXmlList(CreatePatientAppointment, "PatientAppointmentList", "Appointment", xml, patientId);
        }

        private static Bundle ScheduleBundle(string xml, object date)
        {
            return ProcessXmlList(CreateSchedule, "AppointmentSessionList", "AppointmentSession", xml, date);
        }

        private static Bundle SlotBundle(string xml, object scheduleInfo)
        {
            return ProcessXmlList(CreateSlot, "SlotList", "Slot", xml, scheduleInfo);
        }

        /// <summary>
        /// Reads the same SlotList/Slot items as SlotBundle but maps each one to an Appointment
        /// instead of a Slot.
        /// </summary>
        private static Bundle AppointmentBundle(string xml, object scheduleInfo)
        {
            return ProcessXmlList(CreateAppointment, "SlotList", "Slot", xml, scheduleInfo);
        }

        /// <summary>
        /// Keeps document order and skips elements for which fn returns null. For example, three
        /// Slot items where one maps to null give a bundle with two entries.
        /// </summary>
        private static Bundle ProcessXmlList(Func<XElement, object, Hl7.Fhir.Model.Resource> fn, string listName, string itemName, string xml, object argument)
        {
            var elements = xml.Fragment(listName).Elements(itemName);
            var bundle = FhirUtils3.EmptyBundle("Emis");
            foreach (var entry in elements.Select(e => fn(e, argument)).Where(e => e != null))
            {
                bundle.AddResourceEntry(entry);
            }
            return bundle;
        }

        private static Appointment CreatePatientAppointment(XElement element, object patientId)
        {
            // The argument is cast with "as", so a non-string patient id arrives as null.
            return element.ToAppointment(patientId as string);
        }

        private static Schedule CreateSchedule(XElement element, object unused)
        {
            return element.ToSchedule();
        }

        private static Slot CreateSlot(XElement element, object scheduleInfo)
        {
            return element.ToSlot(scheduleInfo as ScheduleInfo);
        }

        private static Appointment CreateAppointment(XElement element, object scheduleInfo)
        {
            return element.ToAppointment(scheduleInfo as ScheduleInfo);
        }
    }
}
