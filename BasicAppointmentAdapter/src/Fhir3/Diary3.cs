/*
 * Converts between FHIR STU3 resources and the booking API's models. For output, it serialises a
 * fixed default schedule, API slots as Slot resources that carry data controller and processor
 * extensions in Meta, and stub patients, each wrapped in a bundle from EmptyBundle. For input,
 * ProcessAppointment parses an Appointment, requires an attender, maps it to the API model, and
 * then cancels or books it. A booking writes the new id, the Booked status and an identifier back
 * onto the resource before it is returned as JSON. The default schedule is built once per
 * instance, and every slot refers to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;
using IO.Swagger.Model;
using Task = System.Threading.Tasks.Task;
using Appointment = IO.Swagger.Model.Appointment;
using Fhir3;
using Identifier = Hl7.Fhir.Model.Identifier;

namespace BasicAppointmentAdapter.Fhir3
{
   public class Diary3 : Diary
    {
        private readonly Schedule _defaultSchedule;

        /// <summary>
        /// EmptyBundle is static, so its JSON can go to the base constructor before this body runs.
        /// DefaultSchedule must run afterwards because it reads ServiceDescription, which the base
        /// constructor sets.
        /// </summary>
        public Diary3(IO.Swagger.Api.IDefaultApi api, string serviceDescription, string controllerGuid) : base(api, serviceDescription, controllerGuid, FhirUtils3.ToJson(EmptyBundle()))
        {
            _defaultSchedule = DefaultSchedule();
        }

        public static IDiary Create(IO.Swagger.Api.IDefaultApi api, string serviceDescription, string controllerGuid)
       {
           return new Diary3(api, serviceDescription, controllerGuid); 
       }

        protected override string DefaultScheduleAsJson()
        {
            return FhirUtils3.ToJson(DefaultScheduleToBundle());
        }

        protected override string GetSlotBundle(Slots slots)
       {
            return FhirUtils3.ToJson(SlotsToBundle(slots));
       }

        protected override string GetPatient(string identifier)
        {
            var bundle = EmptyBundle();
            // The patient's id and identifiers come only from the given identifier; nothing is
            // looked up.
            var patient = new Patient { Id = identifier, Identifier = FhirUtils3.CreatePatientIdentifiers(identifier, null, null) };
            bundle.AddResourceEntry(patient, null);
            return FhirUtils3.ToJson(bundle);
        }

       public override string ProcessAppointment(string fhir, out bool isCancelled, out string appointmentId)
       {
            appointmentId = null;
            var appointment = CreateAppointment(fhir);
            var apiModel = ConvertToApiModel(appointment);
            // The flag comes from the API model, where every status other than Cancelled was
            // mapped to Booked.
            isCancelled = apiModel.Status == Appointment.StatusEnum.Cancelled;

            // A cancellation returns the parsed appointment unchanged and leaves appointmentId
            // null.
            if (isCancelled)
                CancelAppointment(apiModel);
            else
            {
                appointmentId = MakeNewAppointment(apiModel);
                appointment.Id = appointmentId;
                appointment.Status = Hl7.Fhir.Model.Appointment.AppointmentStatus.Booked;
                // Replaces any identifiers that were sent in with a single one under the
                // appointment scheme.
                appointment.Identifier = FhirUtils3.CreateBasicIdentifierList(AppointmentIdentifierScheme,
                    appointmentId);
            }

            return FhirUtils3.ToJson(appointment);
        }

        private static Hl7.Fhir.Model.Appointment CreateAppointment(string fhir)
        {
            Hl7.Fhir.Model.Appointment appointment;
            try
            {
                // Any parse failure, or a resource that is not an Appointment and so fails the
                // cast, surfaces as an ArgumentException with the original exception as its inner
                // exception.
                appointment = (Hl7.Fhir.Model.Appointment) FhirUtils3.ToResource(fhir);
            }
            catch (Exception e)
            {
                throw new ArgumentException("The provided appointment record parameter is not valid", e);
            }

            // The attender is the first participant identifier typed ATND. Without one, the
            // request is rejected before any API call.
            if (string.IsNullOrEmpty(FhirUtils3.GetFirstIdentifier(appointment.Participant, "ATND")))
            {
                throw new ArgumentException(
                    "The provided appointment record parameter did not contain an attender");
            }

            return appointment;
        }

        private static Appointment ConvertToApiModel(Hl7.Fhir.Model.Appointment appointment)
        {
            bool isCancelled = appointment.Status ==
                               Hl7.Fhir.Model.Appointment.AppointmentStatus.Cancelled;
            var reason = appointment.Reason?.FirstOrDefault()?.Text;

            // The id prefers an identifier under the appointment scheme over the resource id. The
            // first reason text goes to Reason for bookings and to CancellationReason for
            // cancellations. The first slot identifier supplies SlotId, and the REF participant
            // supplies Referrer.
            return new Appointment {
                Id = FhirUtils3.GetValue(appointment.Identifier, AppointmentIdentifierScheme) ?? appointment.Id,
                SlotId = FhirUtils3.GetFirstIdentifier(appointment.Slot),
                Status = isCancelled ? Appointment.StatusEnum.Cancelled : Appointment.StatusEnum.Booked,
                Attender = GetPerson(appointment),
                Referrer = FhirUtils3.GetFirstIdentifier(appointment.Participant, "REF"),
                Start = appointment.Start?.UtcDateTime,
                Reason = isCancelled ? null : reason,
                CancellationReason = isCancelled ? reason : null
            };
        }

        private static IO.Swagger.Model.Person GetPerson(Hl7.Fhir.Model.DomainResource appointment)
        {
            var patient = appointment.GetFirstContainedOfType<Patient>();
            // With no contained Patient, the attender is an empty Person rather than null.
            if (patient == null) return new IO.Swagger.Model.Person();

            var humanName = patient.Name?.FirstOrDefault();

            return new IO.Swagger.Model.Person { 
                Title = humanName?.Prefix?.FirstOrDefault(), 
                Forename = humanName?.Given?.FirstOrDefault(), 
                Surname = humanName?.Family,
                Gender = patient.Gender.ToString(), 
                DateOfBirth = patient.BirthDate.FhirDateToDate(),      
                NhsNum = GetNhsNumber(patient.Identifier), 
                Phone = GetPhoneNumbersAsString(patient.Telecom) 
            };
        }
       
        private static string GetNhsNumber(List<Identifier> identifiers)
        {
            // The first system is tried before the second, and the result is null when neither
            // matches.
            return FhirUtils3.GetValue(identifiers, "https://fhir.nhs.uk/Id/nhs-number") 
                ?? FhirUtils3.GetValue(identifiers, "http://www.datadictionary.nhs.uk/data_dictionary/attributes/n/nhs/nhs_number_de.asp");
        }

        private static string GetPhoneNumbersAsString(IEnumerable<Hl7.Fhir.Model.ContactPoint> contacts)
        {
            if (contacts == null) return null;

            // Only phone contact points are joined: phones 0123 and 0456 plus an email give "0123,
            // 0456".
            var phoneNumbers = string.Join(", ",
                contacts.Where(c => c.System == Hl7.Fhir.Model.ContactPoint.ContactPointSystem.Phone)
                    .Select(c => c.Value));
           
            // With no phone entries the join gives an empty string, which becomes null.
            return !string.IsNullOrEmpty(phoneNumbers) ? phoneNumbers : null;
        }
        
        private static Hl7.Fhir.Model.Bundle EmptyBundle()
        {
            return FhirUtils3.EmptyBundle(ProfileName);
        }

        private Hl7.Fhir.Model.Bundle DefaultScheduleToBundle()
        {
            var bundle = EmptyBundle();
            bundle.AddResourceEntry(_defaultSchedule, null);
            return bundle;
        }

        private Hl7.Fhir.Model.Schedule DefaultSchedule()
        {
            // Uses a fixed id and an identifier value of "1" under the session scheme; every
            // slot's schedule reference points at this id.
            return new Hl7.Fhir.Model.Schedule
            {
                Id = "1",
                Identifier = new List<Identifier> { new Identifier { System = SessionIdentifierScheme, Value = "1"} },
                Actor = FhirUtils3.SimpleResourceReferenceAsList(ServiceDescription)
            };
        }
        private Hl7.Fhir.Model.Bundle SlotsToBundle(Slots slots)
        {
            var bundle = EmptyBundle();
            // Null entries in the API list are skipped rather than becoming empty slots.
            foreach (var slot in slots.Where(slot => slot != null))
            {
                bundle.AddResourceEntry(ToSlot(slot), null);
            }
            return bundle;
        }

        private Hl7.Fhir.Model.Slot ToSlot(IO.Swagger.Model.Slot slot)
        {
            // Every slot is reported as Free. Its schedule reference uses the default schedule id
            // and the slot's description, falling back to the service description.
            var result = new Hl7.Fhir.Model.Slot        
            {
                Id = slot.Id,
                Identifier = FhirUtils3.CreateIdentifierList(SlotIdentifierScheme, slot.Id),
                ServiceType = FhirUtils3.CreateCodeableConceptList(SlotTypeScheme, slot.SlotType, slot.SlotType),
                Schedule = FhirUtils3.IdentifierAsResourceReference(_defaultSchedule.Id, slot.Description ?? ServiceDescription),
                Status = Hl7.Fhir.Model.Slot.SlotStatus.Free,            
                Start = slot.Start
            };
            // End is Start plus SlotLength minutes. A 09:00 start with length 15 ends at 09:15, a
            // missing length gives End equal to Start, and a missing Start leaves End null.
            result.End = slot.Start?.AddMinutes(slot.SlotLength ?? 0);
            // The slot's AvailabilityId values are recorded in Meta as data processors.
            result.Meta = DecorateDataControl(slot.AvailabilityId);

            return result;
        }
        
        private Meta DecorateDataControl(ICollection<string> processors)
        {
            var meta = new Meta();
            AddDataController(meta);
            AddDataProcessors(meta, processors);
            // Meta is dropped when the extension list is empty, which happens when there is no
            // controller and there are no processors.
            return meta.Extension?.Count == 0 ? null : meta;
        }
        
        private void AddDataController(IExtendable extendable)
        {
            if (string.IsNullOrEmpty(Controller)) return;
            extendable.TryAddExtension(DataControllerScheme, FhirUtils3.IdentifierAsResourceReference(Controller));
        }
        
        private static void AddDataProcessors(IExtendable extendable, ICollection<string> processors)
        {
            // With no processors, no processor extension is added at all, rather than an empty
            // one.
            if (Utils.IsNullOrEmpty(processors)) return;

            if (extendable.Extension == null)
                extendable.Extension = new List<Extension>();

            // All processors go into one processor extension as actor sub-extensions, so two ids
            // give one extension with two actor entries.
            var processor = new Extension {Url = DataProcessorScheme};
            foreach (var p in processors)
                processor.TryAddExtension("actor", FhirUtils3.IdentifierAsResourceReference(p));
            extendable.Extension.Add(processor);
        }
   }
}
