/*
 * Builds DSTU1 resource entries from the clinical system's record types. A registration becomes a
 * Patient, a person a Practitioner, a location a Location, an investigation an Observation tied to
 * its consultation, and patient matches a bundle of Patients. Each entry comes from
 * JsonTransform.CreateResourceEntry, given the resource and its source record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdditionalFhirResources;
using Common;
using EmisAdapter.EmisFhir1;
using Fhir1;
using Hl7.Fhir.Model;

namespace EmisAdapter
{
  // The DSTU1 conversions of the record types.
  public partial class RegistrationType
  {
    private const string NhsNumberSystem = "http://fhir.nhs.net/Id/nhs-number";

    public ResourceEntry ToFhirResourceEntry(string patientId, StatusType status)
    {
      // Spaces are stripped from the NHS number, so "123 456 7890" becomes "1234567890". No
      // address gives no address list.
      var patient = new Patient
      {
        Id = patientId,
        Identifier = FhirUtils.CreateIdentifierList(NhsNumberSystem, NhsNumber?.Replace(" ", string.Empty)),
        Name = HumanNames(),
        Gender = GenderConcept(),
        BirthDate = DateUtils.ConvertDefaultDateToFhirDate(DateOfBirth),
        Address = Address == null ? null : new List<Hl7.Fhir.Model.Address>
        {
          new Hl7.Fhir.Model.Address { Line = Address.Lines(), City = Address.Town, State = Address.County, Zip = Address.PostCode }
        },
        CareProvider = GpReferenceList(),
        ManagingOrganization = OrganisationReference(),
      };
      AddStatusExtension(patient, status);
      return JsonTransform.CreateResourceEntry(patient, this);
    }

    /// <summary>
    /// DSTU1 writes the sex as a v3 code: M, F, UN (indeterminate) or UNK.
    /// </summary>
    private GenderValue? GenderConcept()
    {
      var gender = GenderCode();
      if (gender == null) return null;
      // The record's sex maps to a v3 code: "I" becomes "UN", "U" becomes "UNK", and any other
      // value such as "M" is kept. With no gender code there is no concept.
      var code = Sex == "I" ? "UN" : Sex == "U" ? "UNK" : Sex;
      return FhirUtils.CreateCodeableConcept("http://hl7.org/fhir/v3/AdministrativeGender", code, gender.ToString().ToLowerInvariant(), UriKind.Absolute);
    }

    private List<ResourceReference> GpReferenceList()
    {
      var gp = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Practitioner, CareProvider?.DBID);
      // No care provider id gives a null list, not an empty one.
      return gp == null ? null : new List<ResourceReference> { gp };
    }
  }

  public partial class PersonType
  {
    public override ResourceEntry ToFhirResourceEntry(string patientId, string consultationId, string header)
    {
      return JsonTransform.CreateResourceEntry(CreatePractitioner().ToPractitioner(), this);
    }
  }

  public partial class LocationType
  {
    public override ResourceEntry ToFhirResourceEntry(string patientId, string consultationId, string header)
    {
      return JsonTransform.CreateResourceEntry(ToLocation(), this);
    }
  }

  public partial class InvestigationType
  {
    public override ResourceEntry ToFhirResourceEntry(string patientId, string consultationId, string header = null)
    {
      var observation = JsonTransform.CreateResource(this, patientId);
      // Links the observation to the consultation's encounter.
      observation.AddAssociatedEncounter(consultationId);
      return JsonTransform.CreateResourceEntry(observation, this);
    }
  }

  public partial class PatientMatches
  {
    public Bundle ToFhirBundle(string checkMatchesNhsNumber)
    {
      var bundle = new Bundle("EMIS patient matches", FhirSystemTime.Now())
      {
        Id = new Uri("http://patientmatches.example/patientmatches")
      };
      // Matches picks the patients from the given NHS number.
      foreach (var patient in Matches(checkMatchesNhsNumber))
      {
        // Each match's DBID is its patient id. Casting null to StatusType selects the overload
        // that takes a status.
        bundle.Entries.Add(patient.ToFhirResourceEntry(patient.DBID, (StatusType)null));
      }

      return bundle;
    }
  }
}
