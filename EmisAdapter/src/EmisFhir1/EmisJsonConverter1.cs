/*
 * Converts clinical-system XML (patient matches, medical records, appointment configuration and
 * appointment lists) into FHIR JSON, and turns inbound FHIR JSON back into medical-record XML.
 * Inbound XML is deserialised into model types, cleaned in place, turned into a Bundle by
 * extension methods and written out with FhirSerializer; schedule, slot and appointment lists are
 * instead handed to XsltConverter. Outbound JSON first goes through Fhir1Precis.ApplyOperation,
 * and the result is converted either from one condition or from all entries. Consultation options
 * for that step come from the ClinicalSystemAdapter property, which this class exposes through the
 * interface.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AdditionalFhirResources;
using Common;
using Fhir1;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Task = System.Threading.Tasks.Task;
using Slot = AdditionalFhirResources.Slot;
using Appointment = AdditionalFhirResources.Appointment;


namespace EmisAdapter.EmisFhir1
{
    public partial class EmisJsonConverter1 : JsonConverter1, IEmisXmlConverter
    {
        /// <summary>
        /// Registers the extra resource types with the FHIR serializer, so every instance has them
        /// in place before any parse or serialise call.
        /// </summary>
        public EmisJsonConverter1()
        {
            MireToModel.RegisterAdditionalTypesWithFhirSerializer();
        }

        /// <summary>
        /// Returns an empty string, not an empty bundle, when there is no XML to convert.
        /// </summary>
        public string FromMatchedPatients(string matchedPatientsXml, string checkMatchesNhsNumber)
        {
            if (string.IsNullOrEmpty(matchedPatientsXml))
            {
                return string.Empty;
            }

            // A bare root tag is rewritten to declare the XML Schema and MedicalRecord namespaces
            // so that deserialisation into PatientMatches can bind it. Remove(0, 16) drops exactly
            // the 16-character "<PatientMatches>" tag. A root tag that already has attributes or
            // extra whitespace does not match and is left unchanged.
            if (matchedPatientsXml.StartsWith("<PatientMatches>"))
            {
                matchedPatientsXml = "<PatientMatches xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\">"
                                   + matchedPatientsXml.Remove(0, 16);
            }

            var fhirBundle = Utils.DeserialiseXml<PatientMatches>(matchedPatientsXml).ToFhirBundle(checkMatchesNhsNumber);
            return FhirSerializer.SerializeBundleToJson(fhirBundle);
        }

        public string FromMedicalRecord(string medicalRecordXml, IClinicalSystemSession session, string demographics = null)
        {
            if (string.IsNullOrEmpty(medicalRecordXml))
            {
                return string.Empty;
            }

            // Each of the next steps mutates this deserialised record in place, and conversion
            // runs only after all of them.
            var medicalRecord = Utils.DeserialiseXml<MedicalRecordType>(medicalRecordXml);
            SwapPatient(medicalRecord, demographics);
            medicalRecord.RemoveDuplicateAcuteIssues();
            medicalRecord.FixDuplicateUsers();
            // The session is cast with "as", so a session of any other type reaches the bundle
            // builder as null.
            var fhirBundle = medicalRecord.ToFhirBundle(session as ClinicalSystemSession);
            return FhirSerializer.SerializeBundleToJson(fhirBundle);
        }

        /// <summary>
        /// Replaces only the Registration section with the one from a second record; all other
        /// sections of the main record stay as they were. Null or empty XML leaves the record
        /// untouched.
        /// </summary>
        private static void SwapPatient(MedicalRecordType medicalRecord, string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return;
            }

            var demographics = Utils.DeserialiseXml<MedicalRecordType>(xml);
            medicalRecord.Registration = demographics.Registration;
        }

        /// <summary>
        /// Returns an empty string when the configuration holds no SlotTypeList fragment.
        /// </summary>
        public string FromAppointmentSlotTypeList(string appointmentConfigXml)
        {
            var slotTypeList = appointmentConfigXml.Fragment("SlotTypeList");
            if (!string.IsNullOrEmpty(slotTypeList))
            {
                var valueSet = ToValueSet(slotTypeList.Elements("SlotType"));
                return FhirSerializer.SerializeResourceToJson(valueSet);
            }
            return string.Empty;
        }

        /// <summary>
        /// A slot type is excluded only when its Bookable value is "false" in any letter case, or
        /// when its ID is empty. For example, Bookable "FALSE" is dropped and Bookable "yes" is
        /// kept. The ID becomes the concept code and Display is copied unchanged.
        /// </summary>
        private static ValueSet ToValueSet(System.Collections.Generic.IEnumerable<XElement> slotTypes)
        {
            var concepts = slotTypes.Where(slotType => slotType.Content("Bookable").ToLowerInvariant() != "false")
                                    .Select(slotType => new
                                                        {
                                                            slotType,
                                                            code = slotType.Content("ID"),
                                                        })
                                    .Where(a => !string.IsNullOrEmpty(a.code))
                                    .Select(a => new ValueSet.ValueSetDefineConceptComponent
                                                 {
                                                     Code = a.code,
                                                     Display = a.slotType.Content("Display"),
                                                 })
                                    .ToList();
            // The code system URI under Define is the namespace in which the slot-type codes above
            // are valid.
            return new ValueSet
                           {
                               Identifier = "slotType",
                               Name = "Appointment slot types",
                               Description = "Emis appointment slot types",
                               Status = ValueSet.ValueSetStatus.Active,
                               Define = new ValueSet.ValueSetDefineComponent
                                        {
                                            System = new Uri("http://www.e-mis.com/emisopen/MedicalRecord/Slot/Type"),
                                            Concept = concepts,
                                        },
                           };
        }

        /// <summary>
        /// Returns null, not an empty string, when the operation leaves no bundle entries.
        /// </summary>
        public string ToMedicalRecord(IUser user, string json, string operation)
        {
            var bundle = Fhir1Precis.ApplyOperation(json, operation);
            if (bundle.Entries == null || bundle.Entries.Count == 0)
            {
                return null;
            }

            var medicalRecord = MedicalRecordFromBundle(user as User, bundle);
            return medicalRecord.SerialiseObjectToXml();
        }

        private MedicalRecordType MedicalRecordFromBundle(User user, Bundle bundle)
        {
            // PreferredCoding is null unless the adapter is an EmisAdapterCommon. The second
            // option flag is true only for an EmisWebAdapter.
            var preferredCoding = (ClinicalSystemAdapter as EmisAdapterCommon)?.ConnectionSettings.PreferredCoding;
            var options = ConsultationOptions.Create(user, ClinicalSystemAdapter is EmisWebAdapter, preferredCoding);
            var condition = FhirUtils.GetSingleCondition(bundle);
            // A bundle with a single condition is converted from that condition. Otherwise all
            // entries are converted.
            return condition == null ? MedicalRecordType.FromFhirBundle(options, bundle.Entries) : MedicalRecordType.FromFhirCondition(options, condition);
        }

        public string FromPatientAppointments(string appointmentXml, string patientId)
        {
            var fhirBundle = PatientAppointments.ToFhirPatientAppointmentBundle(appointmentXml, patientId);
            return FhirSerializer.SerializeBundleToJson(fhirBundle);
        }

        public string ScheduleFromAppointmentSessionList(string xml, DateTime date)
        {
            // The time-zone offset is worked out for the requested date and passed to the
            // transform together with the XML.
            return XsltConverter.ScheduleFromAppointmentSessionList(xml, date.GetTimeZoneOffset());
        }

        public string SlotFromSlotList(string xml, ScheduleInfo scheduleInfo)
        {
            return XsltConverter.SlotFromSlotList(xml, scheduleInfo.Id, scheduleInfo.DateStr, scheduleInfo.Display, scheduleInfo.TimeZoneOffset);
        }

        public string AppointmentFromSlotList(string xml, ScheduleInfo scheduleInfo)
        {
            return XsltConverter.AppointmentFromSlotList(xml, scheduleInfo.Id, scheduleInfo.DateStr, scheduleInfo.Display, scheduleInfo.TimeZoneOffset);
        }

        /// <summary>
        /// Appointment parameters are filled only when the JSON parses to a Slot. Any other
        /// resource goes to the Appointment overload as an Appointment, or as null when the cast
        /// fails. The parsed resource is serialised again and returned.
        /// </summary>
        public string GetAppointmentInfo(string json, out AppointmentParams appointmentParams)
        {
            appointmentParams = new AppointmentParams();
            var resource = FhirParser.ParseResourceFromJson(json);
            if (resource is Slot)
            {
                GetAppointmentInfo(resource as Slot, appointmentParams);
            }
            else
            {
                GetAppointmentInfo(resource as Appointment, appointmentParams);
            }
            return FhirSerializer.SerializeResourceToJson(resource);
        }

        /// <summary>
        /// Takes the first identifier's value, the first coding's code and the type text. Any
        /// missing level yields null for that field.
        /// </summary>
        private static void GetAppointmentInfo(Slot slot, AppointmentParams appointmentParams)
        {
            if (slot == null)
            {
                return;
            }
            appointmentParams.SlotId = slot.Identifier?.FirstOrDefault()?.Value;
            appointmentParams.SlotType = slot.Type?.Coding?.FirstOrDefault()?.Code;
            appointmentParams.SlotDescription = slot.Type?.Text;
        }

        /// <summary>
        /// Explicit interface implementation that reads and writes the base class property, so the
        /// interface and the base share one adapter.
        /// </summary>
        IClinicalSystemAdapter IEmisXmlConverter.ClinicalSystemAdapter
        {
            get { return base.ClinicalSystemAdapter; }
            set { base.ClinicalSystemAdapter = value; }
        }
    }
}
