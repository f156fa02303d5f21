using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Common;
using Hl7.Fhir.Model;
using Fhir1;
using Fhir3;
using EmisAdapter.EmisFhir1;
using Newtonsoft.Json.Serialization;
using Condition = Hl7.Fhir.Model.Condition;
using DocumentReference = Hl7.Fhir.Model.DocumentReference;

namespace EmisAdapter
{
 [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord")]
    [System.Xml.Serialization.XmlRootAttribute("MedicalRecord", Namespace="http://www.e-mis.com/emisopen/MedicalRecord", IsNullable=false)]
    public partial class MedicalRecordType {
        public RegistrationType Registration;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("RegistrationEntry", IsNullable=false)]
        public System.Collections.Generic.List<MedicalRecordTypeRegistrationEntry> RegistrationChangeHistory;
        
        public MedicalRecordTypeMiscellaneousData MiscellaneousData;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Event", IsNullable=false)]
        public System.Collections.Generic.List<EventType> EventList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Consultation", IsNullable=false)]
        public System.Collections.Generic.List<ConsultationType> ConsultationList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Investigation", IsNullable=false)]
        public System.Collections.Generic.List<InvestigationType> InvestigationList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Referral", IsNullable=false)]
        public System.Collections.Generic.List<ReferralType> ReferralList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Allergy", IsNullable=false)]
        public System.Collections.Generic.List<AllergyType> AllergyList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Medication", IsNullable=false)]
        public System.Collections.Generic.List<MedicationType> MedicationList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Issue", IsNullable=false)]
        public System.Collections.Generic.List<IssueType> IssueList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Attachment", IsNullable=false)]
        public System.Collections.Generic.List<AttachmentType> AttachmentList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Diary", IsNullable=false)]
        public System.Collections.Generic.List<DiaryType> DiaryList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Alert", IsNullable=false)]
        public System.Collections.Generic.List<AlertType> AlertList;
        
        public RegistrationStatusType RegistrationStatus;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("PathologyReport", IsNullable=false)]
        public System.Collections.Generic.List<PathologyReportType> EDIPathologyReportList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("TestRequestHeader", IsNullable=false)]
        public System.Collections.Generic.List<TestRequestHeaderType> TestRequestHeaderList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Note", IsNullable=false)]
        public System.Collections.Generic.List<NoteType> NoteList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Appointment", IsNullable=false)]
        public System.Collections.Generic.List<AppointmentType> AppointmentList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Person", IsNullable=false)]
        public System.Collections.Generic.List<PersonType> PeopleList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Location", IsNullable=false)]
        public System.Collections.Generic.List<LocationType> LocationList;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("LocationType", IsNullable=false)]
        public System.Collections.Generic.List<TypeOfLocationType> LocationTypeList;
        
        public OriginatorType Originator;
        
        public IdentType RecipientID;
        
        public MedicalRecordTypeMessageInformation MessageInformation;
        
        [System.Xml.Serialization.XmlArrayItemAttribute("PolicyType", IsNullable=false)]
        public System.Collections.Generic.List<PolicyListTypePolicyType> PolicyList;
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string PatientID;

        private BloodPressureLinkByGroup3 _bloodPressures3;

        public static MedicalRecordType FromFhir3Condition(ConsultationOptions options, Condition condition)
        {
            options.EncounterDateFromFhir(condition.AssertedDate, null);
            var consultation = ConsultationType.Create(options,
                ElementListTypeConsultationElement.Create((DomainResource)condition, options));
            return Create(condition.Subject.GetIdentifier(), consultation, options);
        }

        public static MedicalRecordType FromFhir3Bundle(ConsultationOptions options, Bundle bundle)
        {
            var resources = bundle.Entry
                .Select(e => e.Resource as DomainResource)
                .Where(e => e != null)
                .ToList();

            var encounter = resources.CheckEntriesAndGetEncounter();
            options.EncounterDateFromFhir(encounter.Period.Start, encounter.Period.End);
            var consultation = ConsultationType.Create(options, CreateConsultationElements(resources, options));
            return Create(encounter.Subject.GetIdentifier(), consultation, options);
        }

        public void SwapDemographics(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return;
            var existingRecord = Common.Utils.DeserialiseXml<MedicalRecordType>(xml);
            Registration = existingRecord.Registration;
        }

        private BloodPressureLinkByGroup _bloodPressures;
        private HashSet<string> _users;
        private HashSet<string> _locations;

        public Bundle ToFhir3Bundle(ClinicalSystemSession session)
        {
            _bundle3 = FhirUtils3.EmptyBundle("Emis");
            InitialiseCaches();
            _bloodPressures3 = new BloodPressureLinkByGroup3();
            CheckDuplicatePathologyEvents(true);
            AddFhir3Patient(session);
            AddConsultationListToFhir3Bundle();
            AddListToFhir3Bundle(MedicationList);
            AddListToFhir3Bundle(IssueList);
            AddListToFhir3Bundle(AllergyList);
            AddListToFhir3Bundle(EventList);
            AddListToFhir3Bundle(InvestigationList);
            AddListToFhir3Bundle(AttachmentList);
            AddListToFhir3Bundle(EDIPathologyReportList);
            AddOrphanedBloodPressures3();
            AddOrganisationToFhir3Bundle(session);
            AddUsersToFhir3Bundle(session);
            AddLocationsToFhir3Bundle();
            AddLocationTypeToFhir3Locations(session);
            FhirUtils3.AddPractitionerNameToEncounter(_bundle3.Entry);
            DeleteHashSets();
            return _bundle3;
        }

        private void AddFhir3Patient(ClinicalSystemSession session)
        {
            if (Registration == null) return;
            if (session != null) Registration.Organisation = session.ThisOrganisationAsFhir as Organization;
            AddToFhir3Bundle(Registration.ToFhir3(PatientID, RegistrationStatus?.CurrentStatus),
                Registration.CareProvider);
        }

        private void AddToFhir3Bundle(DomainResource resource, IdentType user)
        {
            if (resource == null) return;

            AddToHashSet(_users, user);

            if (BloodPressureLink3.IsBloodPressure(resource))
            {
                AddBloodPressure(resource);
            }
            else
            {
                _bundle3.AddResourceEntry(resource);
            }
        }

        private void AddBloodPressure(DomainResource resource)
        {
            var bp = _bloodPressures3.TryToLinkWith(resource);
            if (bp == null) return;
            _bundle3.AddResourceEntry(bp);
        }

        private void AddOrphanedBloodPressures3()
        {
            foreach (var bp in _bloodPressures3.GetOrphans())
            {
                _bundle3.AddResourceEntry(bp);
            }
        }

        private void AddConsultationListToFhir3Bundle()
        {
            foreach (var consultation in ConsultationList)
            {
                AddConsultationToFhir3Bundle(consultation);
            }
        }

        private void AddConsultationToFhir3Bundle(ConsultationType consultation)
        {
            var encounter = consultation.ToFhir3(PatientID);
            AddToFhir3Bundle(encounter, consultation.ResponsibleUser);
            AddToHashSet(_locations, consultation.LocationID);

            foreach (var element in consultation.ElementList)
            {
                AddToFhir3Bundle(element.Item, encounter.Id, GetHeader(element));
            }
        }

        private void AddListToFhir3Bundle<T>(IEnumerable<T> list,string consultationId=null)
        {
            foreach (var emisItem in list.Select(item => item as IdentType))
            {
                AddToFhir3Bundle(emisItem,consultationId);
            }
        }

        private void AddToFhir3Bundle(IdentType emisItem)
        {
            AddToFhir3Bundle(emisItem, null, null);
        }

        private void AddToFhir3Bundle(IdentType emisItem, string consultationId, string header = null)
        {
            if (emisItem == null) return;
            AddToFhir3Bundle(emisItem.ToFhir3(PatientID, consultationId, header), emisItem.ResponsibleUser);
        }

        private void AddOrganisationToFhir3Bundle(ClinicalSystemSession session)
        {
            var org = session?.ThisOrganisationAsFhir as Organization;
            if (org == null) return;
            _bundle3.AddResourceEntry(org);
        }

        private void AddUsersToFhir3Bundle(ClinicalSystemSession session)
        {
            PeopleList.FindAll(FoundUsers).ForEach(p => { AddPractitioner(p, session); });
        }

        private void AddPractitioner(PersonType personType, ClinicalSystemSession session)
        {
            var user = personType.CreatePractitioner();
            session?.AddUser(user);
            _bundle3.AddResourceEntry(user.ToPractitioner());
        }

        private void AddLocationsToFhir3Bundle()
        {
            LocationList.FindAll(FoundLocations).ForEach(AddToFhir3Bundle);
        }

        private void AddLocationTypeToFhir3Locations(ClinicalSystemSession session)
        {
            var locations = _bundle3.Entry
                .Where(ResourceIsLocation)
                .Select(LocationAsResource);

            foreach (var location in locations)
            {
                UpdateFhir3LocationWithLocationType(location);
                session?.AddLocation(location.Id, location.AsOrgLocation());
            }
        }


        private bool ResourceIsLocation(Bundle.EntryComponent entryComponent)
        {
            return entryComponent.Resource is Hl7.Fhir.Model.Location;
        }

        private Hl7.Fhir.Model.Location LocationAsResource(Bundle.EntryComponent entryComponent)
        {
            return entryComponent.Resource as Hl7.Fhir.Model.Location;
        }

        private void UpdateFhir3LocationWithLocationType(Hl7.Fhir.Model.Location location)
        {
            if (location == null) return;
            location.Description = GetLocationTypeDescription(location.Description);
        }

        private static List<ElementListTypeConsultationElement> CreateConsultationElements(List<DomainResource> resources,
            ConsultationOptions options)
        {
            var list = new List<ElementListTypeConsultationElement>();

            foreach (var resource in resources.Where(Fhir3.FhirUtils3.RemoveEncounters))
            {
                if (BloodPressureLink3.IsBloodPressure(resource))
                {
                    AddBloodPressure(list, resource as Observation, options);
                }
                else
                {
                    AddElement(list, ElementListTypeConsultationElement.Create(resource, options));
                }
            }

            return list;
        }

        private static void AddBloodPressure(List<ElementListTypeConsultationElement> list,
            Observation bpObservation , ConsultationOptions options)
        {
            if (bpObservation == null) return;

            try
            {
                options.IncGroupId();

                foreach (var component in bpObservation.Component)
                {
                    options.IncRefId();
                    AddElement(list, ElementListTypeConsultationElement.Create(component, bpObservation, options));
                }
            }
            finally
            {
                options.DisableGroupId();
            }
        }

        public virtual bool ShouldSerializeRegistrationChangeHistory()
        {
            return ((this.RegistrationChangeHistory != null) 
                        && (0 < this.RegistrationChangeHistory.Count));
        }
        
        public virtual bool ShouldSerializeEventList()
        {
            return ((this.EventList != null) 
                        && (0 < this.EventList.Count));
        }
        
        public virtual bool ShouldSerializeConsultationList()
        {
            return ((this.ConsultationList != null) 
                        && (0 < this.ConsultationList.Count));
        }

        public virtual bool ShouldSerializeInvestigationList()
        {
            return ((this.InvestigationList != null) 
                        && (0 < this.InvestigationList.Count));
        }
        
        public virtual bool ShouldSerializeReferralList()
        {
            return ((this.ReferralList != null) 
                        && (0 < this.ReferralList.Count));
        }
        
        public virtual bool ShouldSerializeAllergyList()
        {
            return ((this.AllergyList != null) 
                        && (0 < this.AllergyList.Count));
        }
        
        public virtual bool ShouldSerializeMedicationList()
        {
            return ((this.MedicationList != null) 
                        && (0 < this.MedicationList.Count));
        }
        
        public virtual bool ShouldSerializeIssueList()
        {
            return ((this.IssueList != null) 
                        && (0 < this.IssueList.Count));
        }
        
        public virtual bool ShouldSerializeAttachmentList()
        {
            return ((this.AttachmentList != null) 
                        && (0 < this.AttachmentList.Count));
        }
        
        public virtual bool ShouldSerializeDiaryList()
        {
            return ((this.DiaryList != null) 
                        && (0 < this.DiaryList.Count));
        }
        
        public virtual bool ShouldSerializeAlertList()
        {
            return ((this.AlertList != null) 
                        && (0 < this.AlertList.Count));
        }
        
        public virtual bool ShouldSerializeEDIPathologyReportList()
        {
            return ((this.EDIPathologyReportList != null) 
                        && (0 < this.EDIPathologyReportList.Count));
        }
        
        public virtual bool ShouldSerializeTestRequestHeaderList()
        {
            return ((this.TestRequestHeaderList != null) 
                        && (0 < this.TestRequestHeaderList.Count));
        }
        
        public virtual bool ShouldSerializeNoteList()
        {
            return ((this.NoteList != null) 
                        && (0 < this.NoteList.Count));
        }
        
        public virtual bool ShouldSerializeAppointmentList()
        {
            return ((this.AppointmentList != null) 
                        && (0 < this.AppointmentList.Count));
        }
        
        public virtual bool ShouldSerializePeopleList()
        {
            return ((this.PeopleList != null) 
                        && (0 < this.PeopleList.Count));
        }
        
        public virtual bool ShouldSerializeLocationList()
        {
            return ((this.LocationList != null) 
                        && (0 < this.LocationList.Count));
        }
        
        public virtual bool ShouldSerializeLocationTypeList()
        {
            return ((this.LocationTypeList != null) 
                        && (0 < this.LocationTypeList.Count));
        }
        
        public virtual bool ShouldSerializePolicyList()
        {
            return ((this.PolicyList != null) 
                        && (0 < this.PolicyList.Count));
        }

        public static MedicalRecordType FromFhirCondition(ConsultationOptions options, Condition condition)
        {
            var path = condition.Subject?.Reference.Split('/');
            var patientId = path?[1];
            options.EncounterDateFromFhir(condition.DateAsserted, null);
            var consultation = ConsultationType.Create(options, ElementListTypeConsultationElement.Create(condition, options));
            return Create(patientId, consultation,options);
        }

        public static MedicalRecordType FromFhirBundle(ConsultationOptions options, IEnumerable<BundleEntry> bundleEntries)
        {
            var entries = bundleEntries.Cast<ResourceEntry>().ToList();
            var encounter = entries.CheckEntriesAndGetEncounter();
            var path = encounter.Subject.Reference.Split('/');
            var patientId = path[1];
            options.EncounterDateFromFhir(encounter.Period.Start, encounter.Period.End);
            var consultation = ConsultationType.Create(options, CreateConsultationElements(entries,options));
            return Create(patientId, consultation,options);
        }

        private static List<ElementListTypeConsultationElement> CreateConsultationElements(List<ResourceEntry> resourceEntries, ConsultationOptions options)
        {
            var list = new List<ElementListTypeConsultationElement>();
            var bloodPressureLink = new BloodPressureLinkByParent();

            foreach (var resourceEntry in resourceEntries.Where(FhirUtils.ResourcesToTransform))
            {
                if (BloodPressureLink.IsBloodPressure(resourceEntry))
                {
                    var linkedBps = bloodPressureLink.TryToLinkWith(resourceEntry);
                    if(linkedBps!=null)
                         AddLinkedBloodPressures(list, linkedBps, options);
                }
                else
                {
                    AddElement(list, ElementFromResource(resourceEntry.Resource, resourceEntries, options));
                }
            }

            foreach (var bp in bloodPressureLink.GetOrphans())
            {
                AddElement(list, AsObservation(bp.Resource, options));
            }

            return list;
        }

        private static void AddLinkedBloodPressures(List<ElementListTypeConsultationElement> list,
            ResourceEntry[] linkedBps, ConsultationOptions options)
        {
            try
            {
                options.IncGroupId();

                foreach (var bp in linkedBps)
                {
                    AddElement(list, AsObservation(bp.Resource, options));
                }
            }
            finally
            {
                options.DisableGroupId();
            }
        }

        private static ElementListTypeConsultationElement ElementFromResource(Resource resource, List<ResourceEntry> entries, ConsultationOptions options)
        {
            var element = AsObservation(resource, options);
            if (element != null) return element;
            element = AsCondition(resource, options);
            if (element != null) return element;
            element = AsPrescription(resource, entries, options);
            if (element != null) return element;
            element = AsAllergyIntolerance(resource, options);
            if (element != null) return element;
            element = AsImmunization(resource, options);
            if (element != null) return element;
            return AsDocument(resource, entries, options);
        }

        private static ElementListTypeConsultationElement AsCondition(Resource resource, ConsultationOptions options)
        {
            var condition = resource as Condition;
            if (condition == null) return null;
            options.IncRefId();
            return ElementListTypeConsultationElement.Create(condition, options);
        }

        private static ElementListTypeConsultationElement AsObservation(Resource resource, ConsultationOptions options)
        {
            var observation = resource as Observation;
            if (observation == null) return null;
            options.IncRefId();
            return ElementListTypeConsultationElement.Create(observation, options);
        }

        private static ElementListTypeConsultationElement AsImmunization(Resource resource, ConsultationOptions options)
        {
            var immunization = resource as Immunization;
            if (immunization == null) return null;
            options.IncRefId();
            return ElementListTypeConsultationElement.Create(immunization, options);
        }

        private static ElementListTypeConsultationElement AsPrescription(Resource resource, List<ResourceEntry> entries, ConsultationOptions options)
        {
            var prescription = resource as MedicationPrescription;
            if (prescription == null) return null;
            options.IncRefId();
            return ElementListTypeConsultationElement.Create(prescription,prescription.MatchedMedication(entries),options);
        }

        private static ElementListTypeConsultationElement AsAllergyIntolerance(Resource resource, ConsultationOptions options)
        {
            var allergy = resource as AllergyIntolerance;
            if (allergy == null) return null;
            options.IncRefId();
            return ElementListTypeConsultationElement.Create(allergy, options);
        }

        private static ElementListTypeConsultationElement AsDocument(Resource resource, List<ResourceEntry> entries, ConsultationOptions options)
        {
            var doc = resource as DocumentReference;
            if (doc == null) return null;
            options.IncRefId();
            return ElementListTypeConsultationElement.Create(doc, doc.MatchingBinary(entries), options);
        }

        public Bundle ToFhirBundle(ClinicalSystemSession session)
        {
            InitialiseNewBundle();
            InitialiseCaches();
            _bloodPressures = new BloodPressureLinkByGroup();
            CheckDuplicatePathologyEvents(false);
            AddPatient(session);
            AddConsultationListToBundle();
            AddListToBundle(MedicationList);
            AddListToBundle(IssueList);
            AddListToBundle(AllergyList);
            AddListToBundle(EventList);
            AddListToBundle(InvestigationList);
            AddListToBundle(AttachmentList);
            AddPathologyReportListToBundle();
            AddBloodPressures(_bloodPressures.GetOrphans());
            AddOrganisationToBundle(session);
            AddUsersToBundle(session);
            AddLocationsToBundle();
            AddLocationTypeToLocations(session);
            FhirUtils.AddPractitionerNameToEncounter(_bundle.Entries);
            DeleteHashSets();
            return _bundle;
        }
        
        private void InitialiseNewBundle()
        {
            _bundle = new Bundle("EMIS medical record", AdditionalFhirResources.FhirSystemTime.Now())
            {
                Id = new Uri("http://medicalrecord.example/medicalrecord")
            };
        }

        private void AddPatient(ClinicalSystemSession session)
        {
            if (Registration == null) return;
            if (session != null) Registration.Organisation = session.ThisOrganisationAsFhir as Organization;
            AddToBundle(Registration.ToFhirResourceEntry(PatientID, RegistrationStatus?.CurrentStatus),
                Registration.CareProvider);
        }

        private void AddConsultationListToBundle()
        {
            foreach (var consultation in ConsultationList)
            {
                AddConsultationToBundle(consultation);
            }
        }

        private void AddConsultationToBundle(ConsultationType consultation)
        {
            var resourceEntry = consultation.ToFhirResourceEntry(PatientID);
            AddToBundle(resourceEntry, consultation.ResponsibleUser);
            AddToHashSet(_locations, consultation.LocationID);

            foreach (var element in consultation.ElementList)
            {
                if (element.Item is InvestigationType)
                    AddInvestigationToBundle(element.Item as InvestigationType, resourceEntry.Resource.Id);
                else if (element.Item is MedicationType)
                    AddMedicationToBundle(element.Item as MedicationType, resourceEntry.Resource.Id);
                else
                    AddToBundle(element.Item, resourceEntry.Resource.Id, GetHeader(element));
            }
        }

        private void AddPathologyReportListToBundle()
        {
            foreach (var pathologyReportType in EDIPathologyReportList)
            {
                var date = pathologyReportType.ReportReceivedDateTime.DefaultDateStringToDate();
                foreach (var pathologyInvestigationType in pathologyReportType.SpecimenList.SelectMany(InvestigationListSelector))
                {
                    pathologyInvestigationType.ResponsibleUser = pathologyReportType.CurrentOwner;

                    var investigationResource =
                        JsonTransform.CreateResource(pathologyInvestigationType, PatientID, date);
                    var resourceEntry =
                        JsonTransform.CreateResourceEntry(investigationResource, pathologyInvestigationType);

                    AddToBundle(resourceEntry, pathologyInvestigationType.ResponsibleUser);

                    foreach (var pathologyTestType in pathologyInvestigationType.PathologyEventList)
                    {
                        pathologyTestType.ResponsibleUser = pathologyReportType.CurrentOwner;
                        var testResource =
                            JsonTransform.CreateResource(pathologyTestType, pathologyInvestigationType, PatientID,
                                date);
                        resourceEntry = JsonTransform.CreateResourceEntry(testResource, pathologyTestType);
                        AddToBundle(resourceEntry, pathologyTestType.ResponsibleUser);
                    }
                }
            }
        }

        private IEnumerable<PathologyInvestigationType> InvestigationListSelector(PathologySpecimenType pathologySpecimenType)
        {
            return pathologySpecimenType.EDIInvestigationList;
        }

        private void AddListToBundle<T>(IEnumerable<T> list,string consultationId=null)
        {
            foreach (var item in list)
            {
                if (item is InvestigationType)
                    AddInvestigationToBundle(item as InvestigationType,consultationId);
                else if (item is MedicationType)
                    AddMedicationToBundle(item as MedicationType, consultationId);
                else
                    AddToBundle(item as IdentType,consultationId);
            }
        }

        private void AddOrganisationToBundle(ClinicalSystemSession session)
        {
            if (session == null) return;
            _bundle.Entries.Add(FhirUtils.CreateResourceEntry(session.ThisOrganisationAsFhir as Hl7.Fhir.Model.Organization));
        }

        private void AddUsersToBundle(ClinicalSystemSession session)
        {
            PeopleList.FindAll(FoundUsers).ForEach(p =>
            {
                AddPractitioners(p, session);
            });
        }

        private void AddPractitioners(PersonType personType, ClinicalSystemSession session)
        {
            var user = personType.CreatePractitioner();
            session?.AddUser(user);
            AddToBundle(personType);
        }

        private void AddLocationsToBundle()
        {
            LocationList.FindAll(FoundLocations).ForEach(AddToBundle);
        }

       
        private void AddInvestigationToBundle(InvestigationType investigation, string consultationId)
        {
            AddToBundle(investigation.ToFhirResourceEntry(PatientID, consultationId), investigation.ResponsibleUser);
            AddListToBundle(investigation.EventList, consultationId);
        }

        private void AddToBundle(IdentType emisItem)
        {
            AddToBundle(emisItem, null, null);
        }

        private void AddToBundle(IdentType emisItem, string consultationId, string header = null)
        {
            if (emisItem == null) return;
            AddToBundle(emisItem.ToFhirResourceEntry(PatientID, consultationId, header), emisItem.ResponsibleUser);
        }

        private void AddMedicationToBundle(MedicationType emisItem, string consultationId)
        {
            if (emisItem == null) return;
            foreach (var item in emisItem.ToFhirResourceEntries(PatientID, consultationId))
            {
                AddToBundle(item, emisItem.ResponsibleUser);
            }
        }

        private void AddToBundle(ResourceEntry resourceEntry, IdentType user)
        {
            if (resourceEntry == null) return;

            AddToHashSet(_users, user);

            if (BloodPressureLink.IsBloodPressure(resourceEntry))
            {
                AddBloodPressures(_bloodPressures.TryToLinkWith(resourceEntry));
            }
            else
            {
                _bundle.Entries.Add(resourceEntry);
            }
        }

        private void AddBloodPressures(ResourceEntry[] bloodPressures)
        {
            if (bloodPressures == null) return;
            foreach (var bp in bloodPressures)
            {
                _bundle.Entries.Add(bp);
            }
        }

        private void AddLocationTypeToLocations(ClinicalSystemSession session)
        {
            var locations = _bundle.Entries.OfType<ResourceEntry>()
                .Where(ResourceEntryContainsLocation)
                .Select(LocationResourceFromEntry);

            foreach (var location in locations)
            {
                UpdateLocationWithLocationType(location);
                session?.AddLocation(location.Id, location.AsOrgLocation());
            }
        }

        private bool ResourceEntryContainsLocation(ResourceEntry resourceEntry)
        {
            return resourceEntry.Resource is Location;
        }

        private Location LocationResourceFromEntry(ResourceEntry resourceEntry)
        {
            return resourceEntry.Resource as Location;
        }

        private void UpdateLocationWithLocationType(Location location)
        {
            if (location == null) return;
            location.Description = GetLocationTypeDescription(location.Description);
        }

        public static IEnumerable<string> ListAttachmentFiles(String xml)
        {
            return from node in xml.Root().Descendants("{http://www.e-mis.com/emisopen/MedicalRecord}Attachment")
                select node.Content("{http://www.e-mis.com/emisopen/MedicalRecord}Address");
        }

        public static MedicalRecordType Create(string patientId, ConsultationType consultation, ConsultationOptions options)
        {
            return new MedicalRecordType
            {
                PatientID = patientId,
                ConsultationList = CreateSingleConsultationList(consultation),
                PeopleList = options.CreateDefaultPersonList(),
                LocationList = options.CreateDefaultLocationList(),
                LocationTypeList = options.CreateDefaultLocationTypeList()
            };
        }

        public void RemoveDuplicateAcuteIssues()
        {
            foreach (var element in ConsultationList.SelectMany(consultationType => consultationType.ElementList))
            {
                    RemoveDuplicateFromIssueList(element.Item as MedicationType);
            }

            foreach (var medication in MedicationList)
            {
                RemoveDuplicateFromIssueList(medication);
            }
        }

        private Dictionary<string, PersonType> _duplicateDictionary;

        public void FixDuplicateUsers()
        {
            var duplicates = DuplicatePersons();
            if (duplicates.Length == 0) return;

            UpdatePersonId(duplicates);
            _duplicateDictionary = duplicates.ToDictionary(p=>p.GUID);

            FixId(Registration.RegisteredGpID);
            FixId(Registration.UsualGpID);

            ConsultationList.ForEach(FixConsultation);
            EventList.ForEach(e =>FixIdentType(e.AuthorID));
            InvestigationList.ForEach(i => FixIdentType(i.AuthorID));
            AllergyList.ForEach(i=>FixIdentType(i.AuthorID));
            MedicationList.ForEach(i => FixIdentType(i.AuthorisedUserID));
            IssueList.ForEach(i => FixIdentType(i.AuthorisedUserID));
            AttachmentList.ForEach(i => FixIdentType(i.AuthorID));
            EDIPathologyReportList.ForEach(p => FixIdentType(p.CurrentOwner));
        }


        public void CheckDuplicatePathologyEvents(bool keepEdiInvestigation)
        {
            foreach (var pathologyReportType in EDIPathologyReportList)
            {
                foreach (var pathologySpecimenType in pathologyReportType.SpecimenList)
                {
                    for (var i = pathologySpecimenType.EDIInvestigationList.Count - 1; i >= 0; i--)
                    {
                        var pathologyInvestigation = pathologySpecimenType.EDIInvestigationList[i];

                        var matchedEvent = EventList.Find(e => e.GUID == pathologyInvestigation.GUID);
                        if (matchedEvent != null)
                        {
                            matchedEvent.DescriptiveText = EmisUtils.CommentList(pathologyInvestigation);
                            if(keepEdiInvestigation==false)
                                pathologySpecimenType.EDIInvestigationList.RemoveAt(i);
                        }
                    }
                }
            }
        }


        private void FixConsultation(ConsultationType consultation)
        {
            FixIdentType(consultation.UserID);
            consultation.ElementList.ForEach(e => FixConsultationItem(e.Item));
        }

        private void FixConsultationItem(IdentType item)
        {
            if (FixEventType(item)) return;
            if (FixInvestigationType(item)) return;
            if (FixAllergyType(item)) return;
            if (FixAttachmentType(item)) return;
            FixMedicationType(item);
        }

        private bool FixEventType(IdentType item)
        {
            var eventType = item as EventType;
            if (eventType == null) return false;
            FixIdentType(eventType.AuthorID);
            return true;
        }

        private bool FixInvestigationType(IdentType item)
        {
            var investigationType = item as InvestigationType;
            if (investigationType == null) return false;
            FixIdentType(investigationType.AuthorID);
            return true;
        }

        private bool FixAllergyType(IdentType item)
        {
            var allergyType = item as AllergyType;
            if (allergyType == null) return false;
            FixIdentType(allergyType.AuthorID);
            return true;
        }

        private bool FixAttachmentType(IdentType item)
        {
            var attachmentType = item as AttachmentType;
            if (attachmentType == null) return false;
            FixIdentType(attachmentType.AuthorID);
            return true;
        }

        private void FixMedicationType(IdentType item)
        {
            var medicationType = item as MedicationType;
            if (medicationType == null) return;
            FixIdentType(medicationType.AuthorisedUserID);
        }

        private void FixId(IdentType ident)
        {
            if (ident == null) return;
            if (!string.IsNullOrEmpty(ident.GUID))
            {
                FixIdentType(ident);
                return;
            }
            if (string.IsNullOrEmpty(ident.DBID)) ident.DBID = ident.RefID;
            var kvp = _duplicateDictionary.FirstOrDefault(p => p.Value.RefID == ident.DBID);
            if(kvp.Key==null) return;
            ident.DBID = kvp.Value.DBID;
        }


        private void FixIdentType(IdentType ident)
        {
            var guid = ident?.GUID;
            if (guid == null) return;
            if (!_duplicateDictionary.ContainsKey(guid)) return;
            var personType = _duplicateDictionary[guid];
            if (personType.RefID != ident.DBID) return;
            ident.DBID = personType.DBID;
        }

        private static void UpdatePersonId(PersonType[] duplicates)
        {
            var currentId = string.Empty;
            var count = 0;
            foreach (var personType in duplicates)
            {
                if (personType.DBID != currentId)
                {
                    currentId = personType.DBID;
                    count = 0;
                }
                count++;
                personType.RefID = personType.DBID;
                personType.DBID = string.Format("{0}-{1}", personType.DBID, count);
            }
        }

        private PersonType[] DuplicatePersons()
        {
            return PeopleList
                .GroupBy(p => p.DBID)
                .Where(p => p.Count() > 1)
                .SelectMany(p => p)
                .OrderBy(p => p.DBID)
                .ToArray();
        }


        private void RemoveDuplicateFromIssueList(MedicationType medicationType)
        {
            if (IssueList == null) return;
            if (medicationType?.GUID == null) return;
            if (NotAnAcute(medicationType)) return;

            var index = IssueList.FindIndex(i => i.OldGUID == medicationType.GUID);
            if (index < 0) return;

            var issue = IssueList[index];
            if (issue == null) return;
            if (issue.AssignedDate != medicationType.AssignedDate)return;
            if (DrugTerm(issue)!=DrugTerm(medicationType)) return;

            IssueList.RemoveAt(index);
        }

        private static bool NotAnAcute(MedicationType medicationType)
        {
            return medicationType == null || 
                !medicationType.PrescriptionTypeSpecified || 
                MedicationTypePrescriptionType.ACUTE != medicationType.PrescriptionType;
        }

        private string DrugTerm(MedicationType medicationType)
        {
            var integerCodeType = medicationType?.Drug?.Item as IntegerCodeType;
            return integerCodeType?.Term ?? (medicationType?.Drug?.Item as MixtureType)?.MixtureName;
        }

        private static List<ConsultationType> CreateSingleConsultationList(ConsultationType consultation)
        {
            return consultation != null ? new List<ConsultationType> { consultation } : null;
        }

        private static void AddElement(List<ElementListTypeConsultationElement> elementList, ElementListTypeConsultationElement element)
        {
            if (element == null) return;
            elementList.Add(element);
        }

        private void InitialiseCaches()
        {
            _users = new HashSet<string>();
            _locations = new HashSet<string>();
        }

        private void DeleteHashSets()
        {
            _users = null;
            _locations = null;
        }

        private void AddToHashSet(HashSet<string> hashSet, IdentType responsibleUser)
        {
            if (hashSet == null || responsibleUser == null) return;
            var id = string.IsNullOrEmpty(responsibleUser.DBID) ? responsibleUser.RefID : responsibleUser.DBID;
            if (string.IsNullOrEmpty(id)) return;
            hashSet.Add(id);
        }

        private static string GetHeader(ElementListTypeConsultationElement consultationElement)
        {
            return consultationElement?.Header?.Term;
        }

        private bool FoundUsers(PersonType personType)
        {
            return _users.Contains(personType.DBID);
        }

        private bool FoundLocations(LocationType location)
        {
            return _locations.Contains(location.DBID);
        }

        private string GetLocationTypeDescription(string id)
        {
            if (string.IsNullOrEmpty(id)) return id;
            var locationType = LocationTypeList.FirstOrDefault(l => l.DBID == id);
            return locationType != null ? LocationTypeDescription(locationType) : id;
        }

        private string LocationTypeDescription(TypeOfLocationType locationType)
        {
            return string.Join(",", locationType.GUID, locationType.DBID, locationType.Description);
        }
    }
}
