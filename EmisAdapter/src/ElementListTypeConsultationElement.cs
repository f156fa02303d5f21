using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Common;
using EmisAdapter.EmisFhir1;
using EmisAdapter.EmisFhir3;
using Fhir1;
using Fhir3;
using Hl7.Fhir.Model;

namespace EmisAdapter
{
  [Serializable]
  [GeneratedCode("System.Xml", "4.0.30319.18408")]
  [DebuggerStepThrough]
  [DesignerCategory("code")]
  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class ElementListTypeConsultationElement : IdentType
  {
    public short DisplayOrder;

    [XmlIgnore] public bool DisplayOrderSpecified;

    public sbyte ProblemSection;

    [XmlIgnore] public bool ProblemSectionSpecified;

    public IntegerCodeType Header;

    [XmlElement("Allergy", typeof(AllergyType))]
    [XmlElement("Attachment", typeof(AttachmentType))]
    [XmlElement("Diary", typeof(DiaryType))]
    [XmlElement("Event", typeof(EventType))]
    [XmlElement("Investigation", typeof(InvestigationType))]
    [XmlElement("Medication", typeof(MedicationType))]
    [XmlElement("Referral", typeof(ReferralType))]
    [XmlElement("TestRequest", typeof(TestRequestHeaderType))]
    public IdentType Item;

    public static ElementListTypeConsultationElement Create(string refId, string header, IdentType item)
    {
      return new ElementListTypeConsultationElement
      {
        RefID = refId,
        Header = new IntegerCodeType
        {
          Term = header
        },
        Item = item
      };
    }

    public static ElementListTypeConsultationElement Create(Observation observation, ConsultationOptions options)
    {
      if (IsLinkObservation(observation))
      {
        return null;
      }

      EventType eventType = EventType.Create(observation.Issued, observation.Name, observation.Comments, options);
      eventType.AsNumericUnits(observation.Value);
      if (!string.IsNullOrEmpty(options.GroupId))
      {
        eventType.GroupID = options.GroupId;
      }

      return Create(options.RefId, HeaderExtension(observation), eventType);
    }

    public static ElementListTypeConsultationElement Create(Immunization immunisation, ConsultationOptions options)
    { 
      EventType eventType = EventType.CreateWithReadFallback(options.FhirToEventDateOrEncounterDate(immunisation.Date), immunisation.VaccineType, immunisation.GetStringExtension("http://fhir.mireto.com/notes"), options);
      eventType.AsImmunisation(immunisation);
     
      return Create(options.RefId, HeaderExtension(immunisation), eventType);
    }

    private static bool IsLinkObservation(Observation observation)
    {
      return observation.Related != null;
    }

    private static string HeaderExtension(IExtendable resource)
    {
      return FhirUtils.GetExtension(resource, "http://www.e-mis.com/emisopen/MedicalRecord/ElementListType/ConsultationElement/Header") is FhirString str
        ? str.Value
        : "Comment";   // default when header not known
    }

    public static ElementListTypeConsultationElement Create(Condition condition, ConsultationOptions options)
    {
      EventType eventType = EventType.CreateWithReadFallback(options.FhirToEventDateOrEncounterDate(condition.DateAsserted), condition.Code, condition.Notes.PrefixWithNewLine(), options);
      return Create(options.RefId, "Comment", eventType);
    }

    public static ElementListTypeConsultationElement Create(MedicationPrescription prescription, Medication medication, ConsultationOptions options)
    { 
      if (prescription == null || medication == null)
      {
        return null;
      }

      MedicationType medType = MedicationType.Create(prescription, medication, options);
      return Create(options.RefId, "Medication", medType);
    }

    public static ElementListTypeConsultationElement Create(AllergyIntolerance allergy, ConsultationOptions options)
    {
      AllergyType allergyType = AllergyType.Create(allergy, options);
      return Create(options.RefId, "Allergy", allergyType);
    }

    public static ElementListTypeConsultationElement Create(DocumentReference document, Binary binary, ConsultationOptions options)
    {
      if (document == null || binary == null)
      {
        return null;
      }
      if (binary.Content == null || binary.Content.Length == 0)
      {
        return null;
      }

      AttachmentType attachmentType = AttachmentType.Create(document, binary, options);
      return Create(options.RefId, "Attachment", attachmentType);
    }

    public static ElementListTypeConsultationElement Create(Observation.ComponentComponent component, Observation parent, ConsultationOptions options)
    {
      if (parent == null || component == null)
      {
        return null;
      }

      EventType eventType = EventType.Create(parent.Issued, component.Code, parent.Comment, options);
      eventType.AsNumeric(component.Value);
      if (!string.IsNullOrEmpty(options.GroupId))
      {
        eventType.GroupID = options.GroupId;
      }

      return Create(options.RefId, HeaderExtensionFhir3(parent), eventType);
    }

    public static ElementListTypeConsultationElement Create(DomainResource resource, ConsultationOptions options)
    {
      options.IncRefId();
      if (Utils.IsExactType<Observation>(resource))
      {
        return FromObservation((Observation)resource, options);
      }
      if (Utils.IsExactType<Condition>(resource))
      {
        return FromCondition((Condition)resource, options);
      }
      if (Utils.IsExactType<MedicationRequest>(resource))
      {
        return FromMedication((MedicationRequest)resource, options);
      }
      if (Utils.IsExactType<AllergyIntolerance>(resource))
      {
        return FromAllergy((AllergyIntolerance)resource, options);
      }
      if (Utils.IsExactType<Immunization>(resource))
      {
        return FromImmunisation((Immunization)resource, options);
      }
      if (Utils.IsExactType<DocumentReference>(resource))
      {
        return FromDocument((DocumentReference)resource, options);
      }
      options.DecRefId();
      return null;
    }

    private static ElementListTypeConsultationElement FromCondition(Condition condition, ConsultationOptions options)
    {
      EventType eventType = EventType.Create(options.FhirToEventDateOrEncounterDate(condition.AssertedDate), condition.Code, condition.Note.AsText().PrefixWithNewLine(), options);
      return Create(options.RefId, "Comment", eventType);
    }

    private static ElementListTypeConsultationElement FromObservation(Observation observation, ConsultationOptions options)
    {
      EventType eventType = EventType.Create(observation.Issued, observation.Code, observation.Comment, options);
      eventType.AsNumeric(observation.Value);
      if (!string.IsNullOrEmpty(options.GroupId))
      {
        eventType.GroupID = options.GroupId;
      }

      return Create(options.RefId, HeaderExtensionFhir3(observation), eventType);
    }

    private static ElementListTypeConsultationElement FromImmunisation(Immunization immunisation, ConsultationOptions options)
    { 
      EventType eventType = EventType.Create(options.FhirToEventDateOrEncounterDate(immunisation.Date), immunisation.VaccineCode, immunisation.Note.AsText(), options);
      eventType.AsImmunisation(immunisation);
     
      return Create(options.RefId, HeaderExtensionFhir3(immunisation), eventType);
    }

    private static ElementListTypeConsultationElement FromMedication(MedicationRequest prescription, ConsultationOptions options)
    {
      if (prescription.Intent != MedicationRequest.MedicationRequestIntent.Order)
      {
        throw new InvalidOperationException("Prescription entry must be an acute (Intent=Order");
      }

      MedicationType medType = MedicationType.Create(prescription, options);
      return Create(options.RefId, "Medication", medType);
    }

    private static ElementListTypeConsultationElement FromAllergy(AllergyIntolerance allergy, ConsultationOptions options)
    {  
      AllergyType allergyType = AllergyType.FromFhir3(allergy, options);
      return Create(options.RefId, "Allergy", allergyType);
    }  

    private static ElementListTypeConsultationElement FromDocument(DocumentReference document, ConsultationOptions options)
    {
      if (document.Invalid())
      {
        options.DecRefId();
        return null;
      }

      AttachmentType attachmentType = AttachmentType.Create(document, options);
      return Create(options.RefId, "Attachment", attachmentType);
    }

    private static string HeaderExtensionFhir3(IExtendable resource)
    {
      return FhirUtils3.GetStrExtension(resource, "http://www.e-mis.com/emisopen/MedicalRecord/ElementListType/ConsultationElement/Header") ?? "Comment";
    }
  }
}
