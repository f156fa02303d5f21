using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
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
  [DesignerCategory("code")]
  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  [XmlRoot(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord", IsNullable = true)]
  public class AttachmentType : CodedItemBaseType
  {
    public string Title;

    public string Address;

    [XmlElement(DataType = "integer")] public string Version;

    public string DDSIdentifier;

    public string BinaryPseudoId(string patientId)
    {
      return Utils.EncodeWithPatientId(String.IsNullOrEmpty(DDSIdentifier) ? "UNKNOWN" : DDSIdentifier, patientId);
    }

    public string AttachmentData;

    public string FileName => !String.IsNullOrEmpty(Title) ? Title : Address?.Split('/').LastOrDefault();

    public static AttachmentType Create(DocumentReference document, Binary binary, ConsultationOptions options)
    {
      string file = FileUtils.CreateTempFileFromBinary(binary.Content, document.MasterIdentifier.Label);
      string title = document.Type.DisplayValue() ?? "API attachment";

      return new AttachmentType
      {
        RefID = options.RefId,
        GUID = Utils.CreateGuid(),
        AssignedDate = options.EventDateOrEncounterDate(document.Indexed),
        AuthorID = new IdentType { RefID = options.User.Id, GUID = options.User.Guid },
        OriginalAuthor = new AuthorType { User = new IdentType { RefID = options.User.Id, GUID = options.User.Guid } },
        Title = title,
        DisplayTerm = title,
        DescriptiveText = document.Description,
        Address = Path.GetFileName(file)
      };
    }

    public override ResourceEntry ToFhirResourceEntry(string patientId, string consultationId, string header)
    {
      return JsonTransform.CreateResourceEntry(JsonTransform.CreateResource(this, patientId, consultationId), this);
    }

    public static AttachmentType Create(DocumentReference document, ConsultationOptions options)
    {
      string file = FileUtils.CreateTempFileFromBinary(document.Content[0].Attachment.Data, document.MasterIdentifier.Value);
      string title = document.Type.DisplayValue() ?? "API attachment";

      return new AttachmentType
      {
        RefID = options.RefId,
        GUID = Utils.CreateGuid(),
        AssignedDate = options.EventDateOrEncounterDate(document.Indexed),
        AuthorID = options.UserAsIdentityType(),
        OriginalAuthor = options.UserAsAuthorType(),
        Title = title,
        DisplayTerm = title,
        DescriptiveText = document.Description,
        Address = Path.GetFileName(file)
      };
    }

    public override DomainResource ToFhir3(string patientId, string consultationId, string header)
    {
      DocumentReference.ContextComponent context = !String.IsNullOrEmpty(consultationId)
        ? new DocumentReference.ContextComponent { Encounter = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, consultationId) }
        : null;

      return new DocumentReference
      {
        Id = Utils.StripGuid(GUID),
        MasterIdentifier = FhirUtils3.CreateIdentifier("http://www.e-mis.com/emisopen/MedicalRecord/IdentType/GUID", GUID),
        Subject = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
        Author = ResponsibleUser.ResourceReferenceAsList(FhirResourceReference.Practitioner),
        Indexed = DateAndTime,
        Type = this.CreateCodeableConcept() ?? FhirUtils3.CreateCodeableConcept("EmisWeb attachment"),
        Status = DocumentReferenceStatus.Current,
        Description = String.IsNullOrEmpty(DescriptiveText) ? Title : DescriptiveText,
        Content = new List<DocumentReference.ContentComponent>
        {
          new DocumentReference.ContentComponent
          {
            Attachment = new Attachment
            {
              ContentType = "application/binary",
              Url = Utils.ResourceReferenceAsString(BinaryPseudoId(patientId), FhirResourceReference.Binary),
              Title = FileName
            }
          }
        },
        Context = context
      };
    }
  }
}
