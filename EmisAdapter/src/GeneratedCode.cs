namespace EmisAdapter {
    using Hl7.Fhir.Model;
    using System.Xml.Serialization;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using EmisAdapter.EmisFhir1;
    using EmisAdapter.EmisFhir3;
    using Common;
    using Fhir1;
    using Fhir3;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord", IsNullable=true)]
    public class AllergyType : CodedItemBaseType {
        internal override IdentType ResponsibleUser {
            get {
                return this.AuthorID;
            }
        }

        public sbyte Episodicity;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EpisodicitySpecified;

        [System.Xml.Serialization.XmlElementAttribute("AllergyType")]
        public sbyte AllergyType1;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AllergyType1Specified;

        public StringCodeType Codes;

        public string Exclude;

        public static AllergyType Create(AllergyIntolerance allergyIntolerance, ConsultationOptions options)
        {
            var allergyType = allergyIntolerance.GetIntegerExtension(JsonTransform.AllergyTypeExtension);
            var descriptiveText = allergyIntolerance.GetStringExtension("http://fhir.mireto.com/notes");
            var displayTerm = allergyIntolerance.Substance?.Display;

            var result = new AllergyType
            {
                RefID = options.RefId,
                GUID = Common.Utils.CreateGuid(),
                AssignedDate = options.FhirToEventDateOrEncounterDate(allergyIntolerance.RecordedDate),
                AuthorID = new IdentType()
                {
                    RefID = options.User.Id,
                    GUID = options.User.Guid
                },
                OriginalAuthor = new AuthorType()
                {
                    User = new IdentType()
                    {
                        RefID = options.User.Id,
                        GUID = options.User.Guid

                    }
                },
                DisplayTerm = displayTerm,
                DescriptiveText = descriptiveText,
                AllergyType1 = allergyType.HasValue && allergyType > 0 && allergyType < 127 ? System.Convert.ToSByte(allergyType) : (sbyte)0,
                AllergyType1Specified = allergyType.HasValue,
            };

            var code = allergyIntolerance.GetCodeableConceptExtension("http://fhir.mireto.com/codeList");
            if (code.IsNotCoded())
            {
                return result;
            }

            if (string.IsNullOrEmpty(result.DisplayTerm))
            {
                result.DisplayTerm = code.Text ?? code.Coding[0].Display;
            }

            var coding = code.FindPreferredScheme(options.CodingScheme) ?? code.Coding[0];

            result.Codes = StringCodeType.Create(coding, false);
            result.TermID = StringCodeType.Create(coding, true);

            return result;
          }


        public override ResourceEntry ToFhirResourceEntry(string patientId, string consultationId, string header)
        {
            return JsonTransform.CreateResourceEntry(JsonTransform.CreateResource(this, patientId), this);
        }

        private List<Identifier> StringCodeTypeToIdentifier(StringCodeType code)
        {
            if (code == null)
            {
                return null;
            }
            var identifier = new List<Identifier>
            {
                Fhir1.FhirUtils.CreateIdentifier(code.Scheme.ToString(), code.Value, code.Term),
                Fhir1.FhirUtils.CreateIdentifier(code.MapScheme, code.MapCode, code.Term)
            };
            identifier.RemoveAll(i => i == null);
            if(identifier.Count == 0)
            {
                return null;
            }
            return identifier;
        }

        public override DomainResource ToFhir3(string patientId, string consultationId, string header)
        {
            var fhir = AllergyIntolerance3(this, patientId, consultationId);
            AddReaction(fhir);
            AddEmisAllergyType(fhir);
            return fhir;
        }

        public static AllergyIntolerance AllergyIntolerance3(CodedItemBaseType codedType, string patientId, string consultationId)
        {
            var reference = codedType.ResponsibleUser.ResourceReference(FhirResourceReference.Practitioner);
            var result = new AllergyIntolerance
            {
                Id = Common.Utils.StripGuid(codedType.GUID),
                ClinicalStatus = ProblemStatusAsAllergyStatus(codedType.Problem),
                VerificationStatus = AllergyIntolerance.AllergyIntoleranceVerificationStatus.Confirmed,
                Type = AllergyIntolerance.AllergyIntoleranceType.Allergy,
                Code = codedType.CreateCodeableConcept(),
                Patient = FhirResourceReference.Patient.ResourceReference(patientId),
                AssertedDate = codedType.FhirDateTime,
                Recorder = reference,
                Asserter = reference,
                Note = codedType.DescriptiveText.AsAnnotationList("DescriptiveText"),
            };
            result.AddRecordedDateExtension(codedType.OriginalAuthor?.SystemDate);
            result.AddAssociatedEncounter(consultationId);
            return result;
        }

        public static AllergyType FromFhir3(AllergyIntolerance allergyIntolerance, ConsultationOptions options)
        {
            var allergyType = GetEmisAllergyType(allergyIntolerance);
            var coding = allergyIntolerance.Code.PreferredCoding(options.CodingScheme) ?? allergyIntolerance.Code.PreferredCoding("EMISDRUGNAME");

            return new AllergyType
            {
                RefID = options.RefId,
                GUID = Common.Utils.CreateGuid(),
                AssignedDate = options.FhirToEventDateOrEncounterDate(allergyIntolerance.AssertedDate),
                AuthorID = options.UserAsIdentityType(),
                OriginalAuthor = options.UserAsAuthorType(),
                DisplayTerm = allergyIntolerance.Code.DisplayValue(coding),
                DescriptiveText = allergyIntolerance.Note.AsText(),
                AllergyType1 = allergyType,
                AllergyType1Specified = (allergyType > 0),
                Codes = StringCodeType.Create(coding, false),
            };
        }

        private void AddReaction(AllergyIntolerance allergyIntolerance)
        {
            var reaction = AllergyType1 == 0 ? Codes.CreateCodeableConceptList() : Fhir3.FhirUtils3.DrugAllergyConcept();
            var substance = AllergyType1 == 0 ? null : Codes.CreateCodeableConcept();
            if (reaction == null)
            {
                return;
            }
            allergyIntolerance.Reaction = new List<AllergyIntolerance.ReactionComponent>
            {
                new AllergyIntolerance.ReactionComponent
                {
                    Manifestation = reaction,
                    Substance = substance,
                },
            };
        }

        private static AllergyIntolerance.AllergyIntoleranceClinicalStatus ProblemStatusAsAllergyStatus(ProblemType problem)
        {
            if (problem != null && problem.ProblemStatusSpecified && problem.ProblemStatus == 0)
            {
                return AllergyIntolerance.AllergyIntoleranceClinicalStatus.Inactive;
            }
            return AllergyIntolerance.AllergyIntoleranceClinicalStatus.Active;
        }

        private void AddEmisAllergyType(IExtendable extendable)
        {
            if (!AllergyType1Specified)
            {
                return;
            }
            var code = new Coding
            {
                System = "http://www.e-mis.com/emisopen/MedicalRecord/Allergy/AllergyType",
                Code = AllergyType1.ToString(),
                Display = EmisUtils.AllergyTypeAsText(AllergyType1)
            };
            extendable.AddExtension("http://fhir.mireto.com/allergyType", code);
        }

        private static sbyte GetEmisAllergyType(IExtendable extendable)
        {
            var result = (sbyte)0;
            var code = extendable.GetCodingExtension("http://fhir.mireto.com/allergyType");
            if (code == null)
            {
                return result;
            }
            sbyte.TryParse(code.Code, out result);
            return result;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18408")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.e-mis.com/emisopen/MedicalRecord", IsNullable=true)]
    public class EventType : CodedItemBaseType {
        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string GroupID;

        public sbyte Episodicity;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EpisodicitySpecified;

        public NumericValueType NumericValue;

        public object TextValue;

        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string Abnormal;

        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string GMS;

        [System.Xml.Serialization.XmlElementAttribute("EventType")]
        public EventTypeEventType EventType1;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool EventType1Specified;

        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string TemplateID;

        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string TemplateInstanceID;

        public string TemplateComponentName;

        public string QualifiedTerm;

        public string QualifiedCode;

        public const string QualifierBatchNumber = "Batch Number";

        public const string QualifierInjectionSite = "Injection site";

        public const string QualifierManufacturer = "Manufacturer";

        public const string QualifierExpiryDate = "Expiry Date";

        public override DomainResource ToFhir3(string patientId, string consultationId, string header)
        {
            switch (EventType1)
            {
                case EventTypeEventType.Item1:
                case EventTypeEventType.Item5:
                case EventTypeEventType.Item7:
                case EventTypeEventType.Item8:
                case EventTypeEventType.Item10:
                case EventTypeEventType.Item12:
                case EventTypeEventType.Item0:
                case EventTypeEventType.Item14:
                    return ObservationOrCondition(patientId, consultationId, header);
                case EventTypeEventType.Item2:
                    return Condition3(patientId, consultationId);
                case EventTypeEventType.Item11:
                    return AllergyType.AllergyIntolerance3(this, patientId, consultationId);
                case EventTypeEventType.Item13:
                    return Immunization3(patientId, consultationId);
                default:
                    throw new InvalidOperationException("No conversion function for " + EventType1);
            }
        }

        private DomainResource ObservationOrCondition(string patientId, string consultationId, string header)
        {
            if (Problem != null)
            {
                return Condition3(patientId, consultationId);
            }
            return Observation3(patientId, consultationId, header);
        }

        private DomainResource Observation3(string patientId, string consultationId, string header)
        {
            var result = new Observation
            {
                Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Observation-1"),
                Id = Common.Utils.StripGuid(GUID),
                Status = ObservationStatus.Final,
                Code = this.CreateCodeableConcept(),
                Subject = FhirResourceReference.Patient.ResourceReference(patientId),
                Context = FhirResourceReference.Encounter.ResourceReference(consultationId),
                Issued = DateAndTime,
                Performer = ResponsibleUser.ResourceReferenceAsList(FhirResourceReference.Practitioner),
                Interpretation = Abnormal.ToAbnormalCode(),
                Value = NumericValue.ToQuantity(),
                Comment = DescriptiveText,
                ReferenceRange = CreateRangeInformation(),
            };
            result.AddRecordedDateExtension(OriginalAuthor?.SystemDate);
            result.TryAddExtension("http://www.e-mis.com/emisopen/MedicalRecord/ElementListType/ConsultationElement/Header", header);
            result.TryAddExtension("http://fhir.mireto.com/observationGroup", this.GroupID);
            return result;
        }

        private List<Observation.ReferenceRangeComponent> CreateRangeInformation()
        {
            var low = NumericValue?.NumericMinimumSpecified ?? false ? NumericValue.NumericMinimum.ToSimpleQuantity() : null;
            var high = NumericValue?.NumericMaximumSpecified ?? false ? NumericValue.NumericMaximum.ToSimpleQuantity() : null;
            if(low == null && high == null)
            {
                return null;
            }
            return new List<Observation.ReferenceRangeComponent>
            {
                new Observation.ReferenceRangeComponent
                {
                    Low = low,
                    High = high,

                }
            };

        }

        private DomainResource Condition3(string patientId, string consultationId)
        {
            var result = new Condition
            {
                Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Condition-1"),
                Id = Common.Utils.StripGuid(GUID),
                ClinicalStatus = ProblemStatusAsCode(),
                Severity = ProblemSignificanceAsCodeableConcept(),
                Code = this.CreateCodeableConcept(),
                Subject = FhirResourceReference.Patient.ResourceReference(patientId),
                Context = FhirResourceReference.Encounter.ResourceReference(consultationId),
                AssertedDate = FhirDateTime,
                Asserter = ResponsibleUser.ResourceReference(FhirResourceReference.Practitioner),
                Note = DescriptiveText.AsAnnotationList("DescriptiveText"),
            };
            result.AddRecordedDateExtension(OriginalAuthor?.SystemDate);
            AddEmisProblemStatus(result);
            return result;
        }

        private Condition.ConditionClinicalStatusCodes? ProblemStatusAsCode()
        {
            if(Problem == null)
            {
                return null;
            }
            switch (Problem.ProblemStatus)
            {
                case 0:
                    return Condition.ConditionClinicalStatusCodes.Resolved;
                case 1:
                    return Condition.ConditionClinicalStatusCodes.Active;
                default:
                    return null;
            }
        }

        private CodeableConcept ProblemSignificanceAsCodeableConcept()
        {
            if(Problem == null)
            {
                return null;
            }
            return FhirUtils3.SeverityToCodeableConcept(Problem.Significance == 1,
                "http://www.e-mis.com/emisopen/MedicalRecord/Problem/Significance",
                Problem.Significance.ToString(System.Globalization.CultureInfo.CurrentCulture),
                EmisUtils.SignificanceAsText(Problem.Significance)
            );
        }

        private void AddEmisProblemStatus(IExtendable extendable)
        {
            if (Problem == null)
            {
                return;
            }
            var code = new Coding
            {
                System = "http://www.e-mis.com/emisopen/MedicalRecord/Problem/ProblemStatus",
                Code = Problem.ProblemStatus.ToString(System.Globalization.CultureInfo.CurrentCulture),
                Display = EmisUtils.ProblemStatusAsText(Problem.ProblemStatus)
            };
            extendable.AddExtension("http://fhir.mireto.com/problemStatus", code);
        }

        private Immunization Immunization3(string patientId, string consultationId)
        {
            var result = new Immunization()
            {
                Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Immunization-1"),
                Id = Common.Utils.StripGuid(GUID),
                Status = Immunization.ImmunizationStatusCodes.Completed,
                NotGiven = false,
                VaccineCode = this.CreateCodeableConcept(),
                Patient = FhirResourceReference.Patient.ResourceReference(patientId),
                Encounter = FhirResourceReference.Encounter.ResourceReference(consultationId),
                Date = FhirDateTime,
                PrimarySource = true,
                LotNumber = EmisUtils.GetQualifier(this, QualifierBatchNumber),
                Site = FhirUtils3.CreateCodeableConcept(EmisUtils.GetQualifier(this, QualifierInjectionSite), true),
                Manufacturer = FhirUtils3.SimpleResourceReference(EmisUtils.GetQualifier(this, QualifierManufacturer)),
                ExpirationDate = Common.DateUtils.DateStringToFhirDate(EmisUtils.GetQualifier(this, QualifierExpiryDate), "dd-MMM-yyyy"),
                Practitioner = UserAsPractitionerComponent(),
                Note = DescriptiveText.AsAnnotationList("DescriptiveText"),
            };
            result.AddRecordedDateExtension(OriginalAuthor?.SystemDate);
            return result;
        }

        private List<Immunization.PractitionerComponent> UserAsPractitionerComponent()
        {
            var reference = ResponsibleUser.ResourceReference(FhirResourceReference.Practitioner);
            if (reference != null)
            {
                return new List<Immunization.PractitionerComponent>
                {
                    new Immunization.PractitionerComponent
                    {
                        Actor = reference,
                    }
                };
            }
            return null;
        }

        public static EventType Create(DateTimeOffset? eventDate, CodeableConcept fhirCode, string description, ConsultationOptions options)
        {
            return Create(options.EventDateOrEncounterDate(eventDate), fhirCode, description, options);
        }

        public static EventType Create(string eventDate, CodeableConcept fhirCode, string description, ConsultationOptions options)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                description = ".";
            }

            var coding = fhirCode.PreferredCoding(options.CodingScheme);

            return new EventType
            {
                RefID = options.RefId,
                GUID = Common.Utils.CreateGuid(),
                AssignedDate = eventDate,
                AuthorID = options.UserAsIdentityType(),
                OriginalAuthor = options.UserAsAuthorType(),
                DisplayTerm = fhirCode.DisplayValue(coding) ?? "free text",
                DescriptiveText = description,
                Code = StringCodeType.Create(coding, false),
                TermID = StringCodeType.Create(coding, true),
                EventType1 = EventTypeEventType.Item1,
                EventType1Specified = true,
            };
        }

        public void AsNumeric(Element quantity)
        {
            if(!(quantity is Quantity))
            {
                return;
            }
            var q = quantity as Quantity;
            this.NumericValue = NumericValueType.Create(q.Value, q.Unit);
            this.EventType1 = EventTypeEventType.Item5;
            this.EventType1Specified = true;
        }

        public void AsImmunisation(Immunization immunisation)
        {
            EventType1 = EventTypeEventType.Item13;
            EventType1Specified = true;
            AddImmunisationQualifiers(immunisation.LotNumber,
                immunisation.Site?.Text,
                immunisation.Manufacturer?.Display,
                immunisation.ExpirationDate
                );
        }

        public static EventType CreateWithReadFallback(DateTimeOffset? eventDate, CodeableConcept fhirCode, string description, ConsultationOptions options)
        {
            return CreateWithReadFallback(options.EventDateOrEncounterDate(eventDate), fhirCode, description, options);
        }

        public static EventType CreateWithReadFallback(string eventDate, CodeableConcept fhirCode, string description, ConsultationOptions options)
        {
            var coding = PreferredCoding(fhirCode, options.CodingScheme);

            if (string.IsNullOrWhiteSpace(description))
            {
                description = ".";
            }
            var displayTerm = string.IsNullOrEmpty(fhirCode?.Text) ? "free text" : fhirCode.Text;
            displayTerm = (fhirCode == null || fhirCode.IsNotCoded()) ? displayTerm : coding?.Display ?? displayTerm;
            return new EventType
            {
                RefID = options.RefId,
                GUID = Common.Utils.CreateGuid(),
                AssignedDate = eventDate,
                AuthorID = new IdentType()
                {
                    RefID = options.User.Id,
                    GUID = options.User.Guid
                },
                OriginalAuthor = new AuthorType()
                {
                    User = new IdentType()
                    {
                        RefID = options.User.Id,
                        GUID = options.User.Guid

                    }
                },
                DisplayTerm = displayTerm,
                DescriptiveText = description,
                Code = StringCodeType.Create(coding, false),
                TermID = StringCodeType.Create(coding, true),
                EventType1 = EventTypeEventType.Item1,
                EventType1Specified = true,
            };
        }

        public void AsNumericUnits(Element quantity)
        {
            if (!(quantity is Quantity))
            {
                return;
            }
            var q = quantity as Quantity;
            this.EventType1 = EventTypeEventType.Item5;
            this.EventType1Specified = true;
            this.NumericValue = NumericValueType.Create(q.Value, q.Units);
        }
        
        internal override IdentType ResponsibleUser {
            get {
                return this.AuthorID;
            }
        }
        
        public override ResourceEntry ToFhirResourceEntry(string patientId, string consultationId, string header)
        {
            return JsonTransform.CreateResourceEntry(JsonTransform.CreateResource(this, patientId, consultationId, header), this);
        }

        public void AsImmunisationChecked(Immunization immunisation)
        {
            EventType1 = EventTypeEventType.Item13;
            EventType1Specified = true;
            AddImmunisationQualifiers(immunisation.LotNumber,
                immunisation.Site?.Text,
                immunisation.Manufacturer?.Display,
                immunisation.ExpirationDate
                );
        }

        /// <summary>
        /// Cheat to only get codes we are going to send.
        /// </summary>
        private static Coding PreferredCoding(CodeableConcept fhirCode, string scheme)
        {
            if(fhirCode.IsNotCoded())
            {
                return null;
            }
            var match = fhirCode.FindPreferredScheme(scheme);
            if(match != null)
            {
                return match;
            }
            if(scheme == "READ2")
            {
                return null;
            }
            return fhirCode.FindPreferredScheme("READ2");
        }

        private void AddImmunisationQualifiers(string batchNumber, string injectionSite, string manufacturer, string expiryDate)
        {
            QualifierList = new List<QualifierType>();
            AddQualifier(QualifierBatchNumber, batchNumber);
            AddQualifier(QualifierInjectionSite, injectionSite);
            AddQualifier(QualifierManufacturer, manufacturer);
            AddQualifier(QualifierExpiryDate, Common.DateUtils.FhirDateToAltDateString(expiryDate, "dd-MMM-yyyy"));
        }

        private void AddQualifier(string name, string value)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
            {
                return;
            }
            QualifierList.Add(new QualifierType
            {
                Group = new IntegerCodeType
                {
                    Term = name,
                },
                QualifierItemID = new IntegerCodeType
                {
                    Term = value,
                },
            });
        }
    }
}
