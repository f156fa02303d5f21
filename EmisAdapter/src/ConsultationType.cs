using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Common;
using EmisAdapter.EmisFhir1;
using EmisAdapter.EmisFhir3;
using Fhir1;
using Fhir3;
using Hl7.Fhir.Model;
using Encounter = Hl7.Fhir.Model.Encounter;

namespace EmisAdapter
{
  [Serializable]
  [GeneratedCode("System.Xml", "4.0.30319.18408")]
  [DesignerCategory("code")]
  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  [XmlRoot(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord", IsNullable = true)]
  public class ConsultationType : IdentType
  {
    public string AssignedDate;

    public short DatePart;

    [XmlIgnore] public bool DatePartSpecified;

    public IdentType UserID;

    public string ExternalConsultant;

    public IdentType LocationID;

    public IdentType LocationTypeID;

    public IdentType AccompanyingHCPID;

    [XmlElement("ConsultationType")]    public sbyte ConsultationType1;

    [XmlIgnore] public bool ConsultationType1Specified;

    [XmlElement(DataType = "integer")] public string Duration;

    [XmlElement(DataType = "integer")] public string TravelTime;

    [XmlElement(DataType = "integer")] public string AppointmentSlotID;

    [XmlElement(DataType = "integer")] public string DataSource;

    [XmlElement(DataType = "integer")] public string PolicyID;

    public AuthorType OriginalAuthor;

    [XmlArrayItem("ConsultationElement", IsNullable = false)]
    public List<ElementListTypeConsultationElement> ElementList;

    internal override IdentType ResponsibleUser => UserID;

    public static ConsultationType Create(ConsultationOptions options, ElementListTypeConsultationElement consultationElement)
    {
      var consultationElementList = consultationElement != null ? new List<ElementListTypeConsultationElement> { consultationElement } : null;
      return Create(options, consultationElementList);
    }

    public static ConsultationType Create(ConsultationOptions options, List<ElementListTypeConsultationElement> consultationElementList)
    {
      return new ConsultationType
      {
        GUID = Utils.CreateGuid(),
        AssignedDate = options.Date,
        DatePart = options.DatePart,
        DatePartSpecified = options.EncounterDateIncludesTime,
        UserID = new IdentType
        {
          RefID = options.User.Id
        },
        LocationID = new IdentType
        {
          RefID = options.User.Organisation.Identifier
        },
        LocationTypeID = new IdentType { RefID = options.LocationTypeRefIdGpSurgery() },
        OriginalAuthor = new AuthorType
        {
          User = new IdentType { RefID = options.User.Id }
        },
        ElementList = consultationElementList
      };
    }

    public override ResourceEntry ToFhirResourceEntry(string patientId, string consultationId = null, string header = null)
    {
      return JsonTransform.CreateResourceEntry(EncounterResource(patientId), this);
    }

    private Encounter EncounterResource(string patientId)
    {
      return new Encounter
      {
        Id = Utils.StripGuid(GUID),
        Status = Encounter.EncounterState.Finished,
        Class = Encounter.EncounterClass.Ambulatory,
        Subject = new ResourceReference()
        {
          Reference = $"Patient/{patientId}"
        },
        Period = FhirUtils.CreatePeriodFromDefaultLongDateFormat(AssignedDate),
        Participant = JsonTransform.CreateParticipantList(ResponsibleUser),
        Location = JsonTransform.CreateLocationList(LocationID),
      };
    }

    public override DomainResource ToFhir3(string patientId, string consultationId = null, string header = null)
    {
      return new Encounter
      {
        Id = Utils.StripGuid(GUID),
        Status = Encounter.EncounterStatus.Finished,
        Subject = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
        Period = AssignedDate.CreatePeriodFromDefaultLongDateFormat(),
        Participant = CreateParticipantList(),
        Location = CreateLocationList()
      };
    }

    private List<Encounter.ParticipantComponent> CreateParticipantList()
    {
      return ResponsibleUser != null ?
        new List<Encounter.ParticipantComponent>
        {
          new Encounter.ParticipantComponent
          {
            Individual = FhirUtils3.ResourceReference(FhirResourceReference.Practitioner, ResponsibleUser.DBID)
          }
        }
      : null;
    }

    private List<Encounter.LocationComponent> CreateLocationList()
    {
      return LocationID != null ?
        new List<Encounter.LocationComponent>
        {
          new Encounter.LocationComponent
          {
            Location = FhirUtils3.ResourceReference(FhirResourceReference.Location, LocationID.DBID)
          }
        }
      : null;
    }

    public virtual bool ShouldSerializeElementList()    {
      return (ElementList != null) && ElementList.Count > 0;
    }
  }
}
