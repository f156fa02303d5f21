using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Fhir3;

namespace EmisAdapter {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord")]
    [System.Xml.Serialization.XmlRootAttribute("MedicationType", Namespace="http://www.e-mis.com/emisopen/MedicalRecord", IsNullable=true)]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(IssueType))]
    public partial class MedicationType : IdentType {
        
        public IdentType AuthorisedUserID;
        
        public AuthorType OriginalAuthor;
        
        public string AssignedDate;
        
        public string DateLastIssue;

        public MedicationTypeIssueMethod IssueMethod;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IssueMethodSpecified;
        
        public string DateRxExpire;
        
        public string DoseAbbreviation;
        
        public string Dosage;
        
        public float Quantity;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool QuantitySpecified;
        
        public string QuantityUnits;
        
        public string QuantityRepresentation;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string Duration;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string MixtureIndicator;
        
        public MedicationTypeDrug Drug;

        public MedicationTypePrescriptionType PrescriptionType;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool PrescriptionTypeSpecified;
        
        public string DrugSource;
        
        public string RxReviewDate;
        
        public string PharmacyText;
        
        public string RxText;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string AuthorisedIssue;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string IssueCount;

        public MedicationTypeStatus Status;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool StatusSpecified;

        public string Advice;
        
        public string Template;
        
        public string TemplateComponent;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string TemplateInstance;
        
        public DrugDeliveryType DrugDelivery;
        
        public ControlledDrugInfoType ControlledDrug;
        
        [System.Xml.Serialization.XmlArrayAttribute()]
        [System.Xml.Serialization.XmlArrayItemAttribute("Link", IsNullable=false)]
        public System.Collections.Generic.List<LinkType> ProblemLinkList;
        
        public string ServiceType;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string DispensingInterval;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string RepeatIssueCount;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string RepeatInterval;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string ETPIssue;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string ContraceptiveIssue;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string PolicyId;

        public override Hl7.Fhir.Model.DomainResource ToFhir3(string patientId, string consultationId, string header)
        {
            return MedicationRequest3(patientId, consultationId, false);
        }

        protected Hl7.Fhir.Model.MedicationRequest MedicationRequest3(string patientId, string consultationId, bool isRepeatIssue)
        {
            if (Drug?.Item == null)
            {
                return null;
            }

            var medication = this.DrugToMedication();
            if (medication == null)
            {
                return null;
            }

            var recorder = EmisFhir3.EmisExtensions.ResourceReference(ResponsibleUser, FhirResourceReference.Practitioner);
            var authoredDate = Common.DateUtils.ConvertDefaultDateToFhirDate(AssignedDate);

            var prescription = new Hl7.Fhir.Model.MedicationRequest()
            {
                Meta = Fhir3.FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-MedicationRequest-1"),
                Id = Common.Utils.StripGuid(GUID),
                Status = this.GetStatus(isRepeatIssue),
                Intent = this.PrescriptionIntent(isRepeatIssue),
                Medication = medication.AsContainedReference(),
                Subject = Fhir3.FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
                Context = Fhir3.FhirUtils3.ResourceReference(FhirResourceReference.Encounter, consultationId),
                AuthoredOn = authoredDate,
                Requester = recorder.AsRequesterComponent(),
                Recorder = recorder,
                Note = this.BuildNotes(),
                DosageInstruction = DosageAsList(),
                DispenseRequest = DispenseInformation(authoredDate)
            };

            prescription.Contained.Add(medication);

            EmisFhir3.EmisExtensions.AddRepeatInformationExtension(prescription, this);
            prescription.AddPrescriptionTypeExtension();
            EmisFhir3.EmisExtensions.AddRecordedDateExtension(prescription, OriginalAuthor?.SystemDate);
            AddLastIssue(prescription, isRepeatIssue);

            return prescription;
        }

        /// <summary>
        /// Use the parameters in a supplied ConsultationOptions object to build a MedicationType object
        /// </summary>
        public static MedicationType Create(Hl7.Fhir.Model.MedicationRequest prescription, ConsultationOptions options)
        {
            var codeableConcept = (prescription.Medication as Hl7.Fhir.Model.CodeableConcept)
                ?? prescription.ContainedMedication();

            string medicationEventDate = options.FhirToEventDateOrEncounterDate(prescription.AuthoredOn);
            var med = new MedicationType()
            {
                RefID = options.RefId,
                GUID = Common.Utils.CreateGuid(),
                AssignedDate = medicationEventDate,
                DateLastIssue = medicationEventDate,
                AuthorisedUserID = options.UserAsIdentityType(),
                OriginalAuthor = options.UserAsAuthorType(),
                Drug = new MedicationTypeDrug { Item = CreateIntegerCodeType(codeableConcept) },
                Dosage = ToDosageText(prescription.DosageInstruction),
                PrescriptionType = MedicationTypePrescriptionType.ACUTE,
                PrescriptionTypeSpecified = true,
                IssueCount = "1",
                Status = MedicationTypeStatus.C,
                StatusSpecified = true
            };

            med.PopulateDispensedQuantity(prescription.DispenseRequest);

            return med;
        }

        private Hl7.Fhir.Model.MedicationRequest.MedicationRequestStatus GetStatus(bool isRepeatIssue)
        {
            if(isRepeatIssue)
            {
                return Hl7.Fhir.Model.MedicationRequest.MedicationRequestStatus.Completed;
            }
            if(this.Status != MedicationTypeStatus.A)
            {
                return Hl7.Fhir.Model.MedicationRequest.MedicationRequestStatus.Completed;
            }

            return Hl7.Fhir.Model.MedicationRequest.MedicationRequestStatus.Active;
        }

        /// <summary>
        /// Build a Medication resource that models the Drug details.
        /// N.B. The EMIS drug object does not allow for multiple ingredients.
        /// And doesn't give quantities which apply to cases like Other, Nicorette.
        /// So we can't create a mixture, and only build a single ingredient.
        /// However, a Medication can still be useful when associated with a prescription,
        /// especially as the prescription has no code.
        /// </summary>
        private Hl7.Fhir.Model.Medication DrugToMedication()
        {
            return EmisFhir3.EmisExtensions.CreateCodeableConcept(this.Drug.Item as IntegerCodeType)
                .ToMedication("1");
        }

        private List<Hl7.Fhir.Model.Annotation> BuildNotes()
        {
            var notes = new List<Hl7.Fhir.Model.Annotation>();

            notes.AddAnnotation("PharmacyText", PharmacyText);
            notes.AddAnnotation("RxText", RxText);
            notes.AddAnnotation("Advice", Advice);

            return notes.Any() ? notes : null;
        }

        private List<Hl7.Fhir.Model.Dosage> DosageAsList()
        {
            return new List<Hl7.Fhir.Model.Dosage> { new Hl7.Fhir.Model.Dosage { Text = Dosage ?? "Unknown" } };
        }

        private Hl7.Fhir.Model.MedicationRequest.DispenseRequestComponent DispenseInformation(string fhirDate)
        {
            var quantity = (this.Quantity > 0) 
                ? new Hl7.Fhir.Model.SimpleQuantity()
                {
                    Value = Convert.ToDecimal(this.Quantity),
                    Unit = this.QuantityUnits
                }
            : null;

            int? repeats = (this.PrescriptionType == MedicationTypePrescriptionType.REPEAT) 
                ? this.AuthorisedIssue.NullableInt()
            : null;

            return new Hl7.Fhir.Model.MedicationRequest.DispenseRequestComponent()
            {
                ValidityPeriod = Fhir3.FhirUtils3.CreatePeriod(fhirDate, withOneDayDuration: true),

                NumberOfRepeatsAllowed = repeats,
                Quantity = quantity
            };
        }

        private Hl7.Fhir.Model.MedicationRequest.MedicationRequestIntent PrescriptionIntent(bool isRepeatIssue)
        {
            if(this.PrescriptionType != MedicationTypePrescriptionType.ACUTE)
            {
                return isRepeatIssue 
                    ? Hl7.Fhir.Model.MedicationRequest.MedicationRequestIntent.InstanceOrder
                    : Hl7.Fhir.Model.MedicationRequest.MedicationRequestIntent.Plan;
            }

            return Hl7.Fhir.Model.MedicationRequest.MedicationRequestIntent.Order;
        }

        private void AddLastIssue(Hl7.Fhir.Model.IExtendable resource, bool isRepeatIssue)
        {
            if(isRepeatIssue || this.PrescriptionType == MedicationTypePrescriptionType.ACUTE)
            {
                return;
            }

            resource.TryAddExtension("http://fhir.mireto.com/lastIssueDate",
                Common.DateUtils.ConvertDefaultDateToFhirDate(this.DateLastIssue));

        }

        private static IntegerCodeType CreateIntegerCodeType(Hl7.Fhir.Model.CodeableConcept codeableConcept)
        {
            codeableConcept.CheckIsCoded();

            string scheme = "SNOMED";
            var coding = codeableConcept.FindPreferredScheme(scheme);
            if (coding == null)
            {
                scheme = "READ2";
                coding = codeableConcept.FindPreferredScheme(scheme);
            }
            if (coding == null) throw new ArgumentException("The medication is coded in neither SNOMED nor READ2");

            return new IntegerCodeType()
            {
                Value = Common.CodeScheme.ReadCodeToEmisCode(coding.Code),
                Scheme = Common.CodeScheme.WriteBackScheme(scheme),
                Term = coding.Display
            };
        }

        private static string ToDosageText(List<Hl7.Fhir.Model.Dosage> doseList)
        {
            if (doseList == null || doseList.Count() != 1)
            {
                return null;
            }

            return doseList[0].Text;
        }

        private void PopulateDispensedQuantity(Hl7.Fhir.Model.MedicationRequest.DispenseRequestComponent dispense)
        {
            if (dispense?.Quantity == null)
            {
                return;
            }

            Quantity = Convert.ToSingle(dispense.Quantity.Value);
            QuantitySpecified = true;

            QuantityUnits = dispense.Quantity.Unit;
            QuantityRepresentation = String.Join(" ", Quantity, QuantityUnits);
        }

        internal override IdentType ResponsibleUser
        {
            get
            {
                return this.AuthorisedUserID;
            }
        }

        public virtual bool ShouldSerializeProblemLinkList()
        {
            return ProblemLinkList != null && ProblemLinkList.Count > 0;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord")]
    [System.Xml.Serialization.XmlRootAttribute("PathologyInvestigationType", Namespace="http://www.e-mis.com/emisopen/MedicalRecord", IsNullable=true)]
    public class PathologyInvestigationType : InvestigationTypeBase {
        
        public string UserCommentAppliedBy;
        
        [System.Xml.Serialization.XmlArrayAttribute()]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public System.Collections.Generic.List<EDIComment> LabSpecifiedCommentList;
        
        public string EDIResultStatus;
        
        public string InvestigationPerformedDateTime;
        
        public StringCodeType FiledCode;
        
        public string InvContainsStandAloneTest;
        
        [System.Xml.Serialization.XmlArrayAttribute()]
        [System.Xml.Serialization.XmlArrayItemAttribute("PathologyEvent", IsNullable=false)]
        public System.Collections.Generic.List<PathologyTestType> PathologyEventList;

        public override Hl7.Fhir.Model.DomainResource ToFhir3(string patientId, string consultationId, string header)
        {
            return CreateObservation(patientId, consultationId, header);
        }

        private Hl7.Fhir.Model.Observation CreateObservation(string patientId, string consultationId=null, string header=null)
        {
            var observation = new Hl7.Fhir.Model.Observation
            {
                Meta = Fhir3.FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Observation-1"),
                Id = Common.Utils.StripGuid(this.GUID),
                Status = Hl7.Fhir.Model.ObservationStatus.Final,
                Code = EmisFhir3.EmisExtensions.CreateCodeableConcept(this),
                Subject = Fhir3.FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
                Context = Fhir3.FhirUtils3.ResourceReference(FhirResourceReference.Encounter, consultationId),
                Issued = Common.DateUtils.DefaultDateStringToNullableDate(this.InvestigationPerformedDateTime),
                Performer = EmisFhir3.EmisExtensions.ResourceReferenceAsList(ResponsibleUser, FhirResourceReference.Practitioner),
                Interpretation = EmisFhir3.EmisExtensions.ToAbnormalCode(this.Abnormal),
                Comment = UserComment,
                Specimen = Fhir3.FhirUtils3.IdentifierAsResourceReference(SpecimenID, SpecimenType)
            };

            observation.TryAddExtension(
                "http://www.e-mis.com/emisopen/MedicalRecord/ElementListType/ConsultationElement/Header",
                header);

            EmisFhir3.EmisExtensions.AddLabCommentsAsExtension(observation, LabSpecifiedCommentList);

            return observation;
        }

        public void AddToDiagnosticReport(
            Hl7.Fhir.Model.DiagnosticReport report,
            Hl7.Fhir.Model.DomainResource specimen,
            string patientId)
        {
            var investigation = CreateObservation(patientId);
            investigation.Context = report.Context;
            investigation.Specimen = specimen.AsContainedReference();
            report.Contained.Add(investigation);
            report.Result.Add(investigation.AsContainedReference());

            this.PathologyEventList?.ForEach(pathologyEvent => pathologyEvent?.AddToDiagnosticReport(report, specimen, investigation, patientId));
        }

        public virtual bool ShouldSerializeLabSpecifiedCommentList()
        {
            return LabSpecifiedCommentList != null && LabSpecifiedCommentList.Count > 0;
        }

        public virtual bool ShouldSerializePathologyEventList()
        {
            return PathologyEventList != null && PathologyEventList.Count > 0;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord")]
    [System.Xml.Serialization.XmlRootAttribute("PathologyReportType", Namespace="http://www.e-mis.com/emisopen/MedicalRecord", IsNullable=true)]
    public class PathologyReportType : IdentType {

        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string ReportDataType;

        public string ReportID;
        
        public string ReportReceivedDateTime;
        
        public string ReportIssueDateTime;
        
        [System.Xml.Serialization.XmlArrayAttribute()]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public System.Collections.Generic.List<EDIComment> ReportTextList;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string Abnormal;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string RecordFileStatus;
        
        public string ConsultationRef;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string Box;
        
        public string RequestID;
        
        public string RequestDateTime;
        
        public StructuredIdentType CurrentOwner;
        
        public PathologyReportTypeIdentifiers Identifiers;
        
        public PathologyReportTypeOriginalRequestor OriginalRequestor;
        
        public StructuredIdentType MessageRecepient;
        
        public PathologyReportTypeServiceProvider ServiceProvider;
        
        public PathologyReportTypeOriginalMessageDetails OriginalMessageDetails;
        
        [System.Xml.Serialization.XmlArrayAttribute()]
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public System.Collections.Generic.List<EDIComment> ClinicalInformationList;
        
        public object ViewedBy;
        
        public object TrueReportID;
        
        [System.Xml.Serialization.XmlArrayAttribute()]
        [System.Xml.Serialization.XmlArrayItemAttribute("Specimen", IsNullable=false)]
        public System.Collections.Generic.List<PathologySpecimenType> SpecimenList;

        public override Hl7.Fhir.Model.DomainResource ToFhir3(string patientId, string consultationId, string header)
        {
            var diagnosticReport = new Hl7.Fhir.Model.DiagnosticReport
            {
                Id = Common.Utils.StripGuid(GUID),
                Identifier = Fhir3.FhirUtils3.CreateIdentifierList(null, this.ReportID),
                Status = Hl7.Fhir.Model.DiagnosticReport.DiagnosticReportStatus.Final,
                Category = this.DiagnosticServiceCoding(),
                Code = Fhir3.FhirUtils3.CreateCodeableConcept("PathologyReport", isUserDefined: false),
                Subject = Fhir3.FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
                Context = Fhir3.FhirUtils3.ResourceReference(FhirResourceReference.Encounter, consultationId),
                Issued = Common.DateUtils.DefaultDateStringToNullableDate(ReportReceivedDateTime)
            };

            this.SpecimenList?
                .ForEach(specimen => specimen?.AddToDiagnosticReport(diagnosticReport, patientId));

            diagnosticReport.TryAddExtension(
                "http://www.e-mis.com/emisopen/MedicalRecord/ElementListType/ConsultationElement/Header",
                header);

            return diagnosticReport;
        }

        private Hl7.Fhir.Model.CodeableConcept DiagnosticServiceCoding()
        {

            string system = "http://hl7.org/fhir/v2/0074", code, display;

            switch (ReportDataType)
            {
                case "1":
                    code = "PAT";
                    display = "Pathology";
                    break;
                case "2":
                    code = "RAD";
                    display = "Radiology";
                    break;
                default:
                    code = "OTH";
                    display = "Other";
                    break;
            }

            return Fhir3.FhirUtils3.CreateCodeableConcept(system, code, display);
        }

        public virtual bool ShouldSerializeReportTextList()
        {
            return ReportTextList != null && ReportTextList.Count > 0;
        }

        public virtual bool ShouldSerializeClinicalInformationList()
        {
            return ClinicalInformationList != null && ClinicalInformationList.Count > 0;
        }

        public virtual bool ShouldSerializeSpecimenList()
        {
            return SpecimenList != null && SpecimenList.Count > 0;
        }
    }
}
