/*
 * Translates between FHIR JSON and the API model of an appointment booking service. An incoming
 * appointment is parsed, checked for an attender and mapped to an API Appointment. It is then
 * passed to CancelAppointment or MakeNewAppointment, and the FHIR resource is returned as JSON.
 * Outgoing data (the default schedule, slots and patients) is wrapped in a freshly stamped bundle
 * and serialized. The constructor builds one default schedule, which every converted slot refers
 * to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using Fhir1;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using IO.Swagger.Api;
using AdditionalFhirResources;
using Address = IO.Swagger.Model.Address;
using Appointment = IO.Swagger.Model.Appointment;
using Contact = Hl7.Fhir.Model.Contact;
using Patient = Hl7.Fhir.Model.Patient;
using Person = IO.Swagger.Model.Person;
using Schedule = AdditionalFhirResources.Schedule;
using Slot = IO.Swagger.Model.Slot;
using Slots = IO.Swagger.Model.Slots;
using AFR = AdditionalFhirResources;

namespace BasicAppointmentAdapter.Fhir1
{
    public  class Diary1: Diary
    {
        /// <summary>
        /// Built once in the constructor; the schedule bundle and every slot's schedule reference
        /// share its Id "1" and its actor display.
        /// </summary>
        private readonly Schedule _defaultSchedule;

        public Diary1(IDefaultApi api, string serviceDescription, string controllerGuid) 
            : base(api, serviceDescription, controllerGuid, FhirSerializer.SerializeBundleToJson(EmptyBundle()))
        {
            // Runs only after the base constructor, which has already serialized an empty bundle.
            MireToModel.RegisterAdditionalTypesWithFhirSerializer();
            _defaultSchedule = DefaultSchedule();
        }

        public static IDiary Create(IDefaultApi api, string serviceDescription, string controllerGuid) 
            => new Diary1(api, serviceDescription, controllerGuid);

        /// <summary>
        /// Throws ArgumentException through CreateAppointment when the JSON does not parse or has
        /// no attender. appointmentId stays null for a cancellation.
        /// </summary>
        public override string ProcessAppointment(string fhir, out bool isCancelled, out string appointmentId)
        {
            appointmentId = null;
            AFR.Appointment fhirAppointment = CreateAppointment(fhir);
            var request = ConvertToApiModel(fhirAppointment);

            isCancelled = request.Status == Appointment.StatusEnum.Cancelled;
            if (isCancelled)
            {
                CancelAppointment(request);
            }
            else
            {
                appointmentId = MakeNewAppointment(request);
                // On booking, the returned id replaces the resource's Id and its identifier list,
                // and the status is forced to Booked.
                fhirAppointment.Id = appointmentId;
                fhirAppointment.Status = AFR.Appointment.AppointmentStatus.Booked;
                fhirAppointment.Identifier = FhirUtils.CreateIdentifierList(AppointmentIdentifierScheme, appointmentId);
            }

            return FhirSerializer.SerializeResourceToJson(fhirAppointment);
        }

        protected override string DefaultScheduleAsJson()
            => FhirSerializer.SerializeBundleToJson(DefaultScheduleToBundle());

        /// <summary>
        /// A plain text replace over the whole JSON, so every occurrence of that property name is
        /// renamed, wherever it appears.
        /// </summary>
        protected override string GetSlotBundle(Slots slots)
            => FhirSerializer.SerializeBundleToJson(SlotsToBundle(slots)).Replace("valueResourceReferenceExtended", "valueReference");

        /// <summary>
        /// Builds the patient straight from the input without a lookup: the string becomes both the
        /// Id and the NHS identifier. A null or empty input leaves Identifier null.
        /// </summary>
        protected override string GetPatient(string identifier)
        {
            var patients = EmptyBundle();
            var patient = new Patient {Id=identifier, Identifier = ToNhsIdentifiers(identifier)}; 
            patients.Entries.Add(FhirUtils.CreateResourceEntry(patient));
            return FhirSerializer.SerializeBundleToJson(patients);
        }

        //
        // Validate and parse request
        //
        private static Appointment ConvertToApiModel(AFR.Appointment appointment)
        {
            // The cancellation flag decides whether the reason text goes into Reason or into
            // CancellationReason.
            bool cancelled = appointment.Status == AFR.Appointment.AppointmentStatus.Cancelled;
            string reason = FhirUtils.DisplayValue(appointment.Reason);
            // Id prefers the identifier under AppointmentIdentifierScheme and falls back to the
            // resource Id. SlotId takes the text after the first '/' of the first slot reference,
            // so "Slot/42" gives "42". This needs at least one slot whose reference contains '/'.
            return new Appointment {
                Id = FhirUtils.GetValue(appointment.Identifier, AppointmentIdentifierScheme) ?? appointment.Id,
                SlotId = appointment.Slot[0].Reference.Split('/')[1],
                Status = cancelled ? Appointment.StatusEnum.Cancelled : Appointment.StatusEnum.Booked,
                Attender = GetPerson(appointment),
                Referrer = GetParticipant(appointment.Participant, "REF"),
                Start = appointment.Start?.Value?.UtcDateTime,
                Reason = cancelled ? null : reason,
                CancellationReason = cancelled ? reason : null
            };
        }

        /// <summary>
        /// Uses only the first contained Patient and its first name. With no contained Patient it
        /// returns an empty Person rather than null.
        /// </summary>
        private static Person GetPerson(Resource appointment)
        {
            var person = FhirUtils.GetFirstContainedOfType<Patient>(appointment);
            if (person == null) return new Person();

            var name = person.Name?.FirstOrDefault();      
            return new Person
            {
                Title = name?.Prefix?.FirstOrDefault(),
                Forename = name?.Given?.FirstOrDefault(),
                Surname = name?.Family?.FirstOrDefault(),
                Gender = person.Gender?.Coding?.FirstOrDefault()?.Code,
                DateOfBirth = DateUtils.FhirDateToDate(person.BirthDate),
                NhsNum = GetNhsNumber(person.Identifier),
                Phone = GetPhoneNumbersAsString(person.Telecom)
            };
        }

        /// <summary>
        /// The first identifier system wins; the second is tried only when the first gives null.
        /// </summary>
        private static string GetNhsNumber(List<Identifier> identifiers)
            => FhirUtils.GetValue(identifiers, "https://fhir.nhs.uk/Id/nhs-number")
               ?? FhirUtils.GetValue(identifiers, "http://www.datadictionary.nhs.uk/data_dictionary/attributes/n/nhs/nhs_number_de.asp");

        /// <summary>
        /// Example: phone contacts "0123" and "0456" plus an email give "0123, 0456". With no phone
        /// contacts the result is null, not an empty string.
        /// </summary>
        private static string GetPhoneNumbersAsString(List<Contact> contacts)
        {
            if (contacts == null) return null;
            string phones = string.Join(", ", contacts
                .Where(c => c.System == Contact.ContactSystem.Phone)
                .Select(c => c.Value));

            return !string.IsNullOrEmpty(phones) ? phones : null;
        }
        /// <summary>
        /// The actor's display text wins; otherwise the id from its reference is used.
        /// </summary>
        private static string GetParticipant(List<AFR.AppointmentParticipantComponent> participants, string role)
        {
            var actor = FhirUtils.FindActor(participants, role);
            return actor?.Display ?? FhirUtils.ReferenceId(actor);
        }
            
        /// <summary>
        /// A parse failure and a non-Appointment resource (a failed cast) both throw inside the
        /// try, so both surface as the same ArgumentException. The attender check happens only
        /// after parsing succeeds.
        /// </summary>
        private static AFR.Appointment CreateAppointment(string fhir)
        {
            AFR.Appointment appointment;
            try
            {
                appointment = (AFR.Appointment)FhirParser.ParseResourceFromJson(fhir);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("The provided appointment record parameter is not valid", ex);
            }
            if (string.IsNullOrEmpty(FhirUtils.FindParticipant(appointment.Participant, "ATND")))
            {
                throw new ArgumentException("The provided appointment record parameter did not contain an attender");
            }
            return appointment;
        }

        /// <summary>
        /// Each call makes a new bundle stamped with the current time and the same fixed Id.
        /// </summary>
        private static Bundle EmptyBundle()
        {
            var bundle = new Bundle("Appointment booking adapter", FhirSystemTime.Now());
            bundle.Id = new Uri("http://booking-adapter.example/AppointmentBooking");
            return bundle;
        }

        //
        // Default schedule and slots related functions
        //
        private Bundle DefaultScheduleToBundle()
        {

            Bundle bundle = EmptyBundle();
            bundle.Entries.Add(FhirUtils.CreateResourceEntry(_defaultSchedule));
            return bundle;
        }

        /// <summary>
        /// The identifier value "1" under SessionIdentifierScheme matches the schedule's Id.
        /// </summary>
        private Schedule DefaultSchedule() =>
            new Schedule {Id = "1", 
                Identifier = new List<Identifier>
                {
                    new Identifier
                    {
                        System = new Uri(SessionIdentifierScheme),
                        Value = "1"
                    }
                }, Actor = new ResourceReference {Display = ServiceDescription}
            };

        private Bundle SlotsToBundle(IO.Swagger.Model.Slots slots)
        {
            var bundle = EmptyBundle();
            // Null slots are skipped, so the bundle may hold fewer entries than the input.
            foreach (var slot in slots.Where(slot => slot != null))
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(ToSlot(slot)));
            }

            return bundle;
        }

        /// <summary>
        /// End is Start plus SlotLength minutes, so 09:00 with 15 gives 09:15, and a missing length
        /// gives End equal to Start. The schedule reference shows the slot description, or else the
        /// default schedule's actor display.
        /// </summary>
        private AFR.Slot ToSlot(IO.Swagger.Model.Slot slot)
            => new AFR.Slot
            {
                Id = slot.Id,
                Identifier = FhirUtils.CreateIdentifierList(SlotIdentifierScheme, slot.Id),
                Type = FhirUtils.CreateCodeableConcept(SlotTypeScheme, slot.SlotType, slot.SlotType),
                Schedule = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Schedule, _defaultSchedule.Id, slot.Description ?? _defaultSchedule.Actor?.Display),
                FreeBusyType = AFR.Slot.SlotFreeBusyType.Free,
                Start = new Instant(slot.Start),
                End = new Instant(slot.Start?.AddMinutes(slot.SlotLength ?? 0)),
                Meta = DecorateDataControl(slot.AvailabilityId)
            };

        /// <summary>
        /// The data controller extension is added first, then the processors. Null is returned only
        /// when the extension list exists and is empty.
        /// </summary>
        private AFR.Meta DecorateDataControl(ICollection<string> processors)
        {
            var controller = new AFR.Meta();
            AddDataController(controller);
            AddDataProcessors(controller, processors);

            return controller.Extension?.Count == 0 ? null : controller;
        }

        private void AddDataController(IExtendable extendable)
        {
            // With no Controller set, no data-controller extension is added.
            if (string.IsNullOrEmpty(Controller)) return;
            FhirUtils.AddExtension(extendable, DataControllerScheme, CreateResourceReference(Controller));

        }

        private static void AddDataProcessors(IExtendable extendable, ICollection<string> processors)
        {
            // Returns before creating the extension list, so the Meta keeps only whatever
            // AddDataController added.
            if (Utils.IsNullOrEmpty(processors)) return;

            if (extendable.Extension == null) extendable.Extension = new List<Extension>();
            // One parent extension holds a relative "actor" child per processor; for example, two
            // availability ids give one extension with two actor children.
            var extension = new Extension {Url = new Uri(DataProcessorScheme)};
            foreach (var processor in processors)
            {
                extension.AddExtension(new Uri("actor", UriKind.Relative), CreateResourceReference(processor));
            }
            extendable.Extension.Add(extension);
        }

        /// <summary>
        /// The reference carries only an identifier value; a null id yields no reference.
        /// </summary>
        private static ResourceReferenceExtended CreateResourceReference(string id)
            => id == null
                ? null
                : new ResourceReferenceExtended
                {
                    Identifier = new Identifier {Value = id}
                };

        /// <summary>
        /// Empty or null input gives no identifier list; otherwise there is one identifier of type
        /// "NHS".
        /// </summary>
        private static List<Identifier> ToNhsIdentifiers(string nhsNumber)
        {
            return string.IsNullOrEmpty(nhsNumber)
                ? null
                : new List<Identifier>
                {
                    FhirUtils.CreateIdentifier("http://www.datadictionary.nhs.uk/data_dictionary/attributes/n/nhs/nhs_number_de.asp", nhsNumber, "NHS")
                };
        }
    }
}
