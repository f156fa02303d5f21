/*
 * Builds STU3 FHIR resources from the deserialised record types: a patient from registration
 * demographics, a location, a medication request from an issue, and diagnostic reports whose
 * results are contained observations. An investigation gathers its events' own conversions into a
 * new report. A pathology specimen instead adds itself to a report the caller supplies and then
 * hands that report to each of its investigations, so the report must exist first. Every contained
 * resource goes both into the report's Contained list and, through AsContainedReference, into
 * Result or Specimen. Each test is also linked into its investigation observation as a has-member
 * relation.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using EmisAdapter.EmisFhir3;
using Fhir3;
using Hl7.Fhir.Model;

namespace EmisAdapter
{
  // The STU3 conversions of the record types.
  public partial class RegistrationType
  {
    public DomainResource ToFhir3(string patientId, StatusType status)
    {
      // The NHS number loses its spaces before becoming the identifier, e.g. "123 456 7890" gives
      // "1234567890", the same form PatientMatches compares. The address list is null when there
      // is no address, and the GP reference comes from CareProvider, so the usual GP wins over the
      // registered one.
      var patient = new Patient
      {
        Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Patient-1"),
        Id = patientId,
        Identifier = FhirUtils3.CreateIdentifierList("https://fhir.nhs.uk/Id/nhs-number", NhsNumber?.Replace(" ", string.Empty)),
        Name = HumanNames(),
        Gender = GenderCode(),
        BirthDate = DateUtils.ConvertDefaultDateToFhirDate(DateOfBirth),
        Address = Address == null ? null : new List<Hl7.Fhir.Model.Address>
        {
          new Hl7.Fhir.Model.Address { Line = Address.Lines(), City = Address.Town, District = Address.County, PostalCode = Address.PostCode }
        },
        GeneralPractitioner = CareProvider.ResourceReferenceAsList(FhirResourceReference.Practitioner),
        ManagingOrganization = OrganisationReference(),
      };
      // A null status adds no extension, which is how every patient in a match bundle is written.
      AddStatusExtension(patient, status);
      return patient;
    }
  }

  public partial class LocationType
  {
    /// <summary>
    /// The location is built from its own fields alone, whatever patient, consultation or header is
    /// passed.
    /// </summary>
    public override DomainResource ToFhir3(string patientId, string consultationId, string header)
    {
      return ToLocation();
    }
  }

  public partial class IssueType
  {
    public override DomainResource ToFhir3(string patientId, string consultationId, string header)
    {
      return MedicationRequest3(patientId, consultationId, true);
    }
  }

  public partial class InvestigationType
  {
    /// <summary>
    /// A report whose results are the investigation's events, held as contained observations.
    /// </summary>
    public override DomainResource ToFhir3(string patientId, string consultationId, string header)
    {
      // Issued comes from AssignedDate, and Conclusion joins the descriptive text and user comment
      // one per line, or is null when both are empty.
      var report = new DiagnosticReport
      {
        Id = Utils.StripGuid(GUID),
        Status = DiagnosticReport.DiagnosticReportStatus.Final,
        Code = this.CreateCodeableConcept(),
        Subject = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
        Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, consultationId),
        Issued = DateUtils.DefaultDateStringToNullableDate(AssignedDate),
        Conclusion = EmisUtils.CommentList(this),
      };
      // A missing EventList gives no results, and events whose conversion returns null (the
      // IdentType default) are dropped before anything is contained.
      foreach (var result in (EventList ?? new List<EventType>()).Select(e => e.ToFhir3(patientId, consultationId, null)).Where(r => r != null))
      {
        // Each result goes into Contained and also into Result, so the report carries its
        // observations with it.
        report.Contained.Add(result);
        report.Result.Add(result.AsContainedReference());
      }

      report.TryAddExtension("http://www.e-mis.com/emisopen/MedicalRecord/ElementListType/ConsultationElement/Header", header);
      return report;
    }
  }

  public partial class PathologySpecimenType
  {
    /// <summary>
    /// The specimen id falls back to DBID when there is no GUID.
    /// </summary>
    public void AddToDiagnosticReport(DiagnosticReport report, string patientId)
    {
      var specimen = new Specimen
      {
        Id = Utils.StripGuid(GUID ?? DBID),
        Type = FhirUtils3.CreateCodeableConcept(SpecimenType, true),
        Subject = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
      };
      report.Contained.Add(specimen);
      report.Specimen.Add(specimen.AsContainedReference());

      // The specimen is already contained before any investigation runs, so each can reference it;
      // a null list and null entries are skipped.
      EDIInvestigationList?.ForEach(investigation => investigation?.AddToDiagnosticReport(report, specimen, patientId));
    }
  }

  public partial class PathologyTestType
  {
    /// <summary>
    /// The test as a result of the report and a member of its investigation's observation.
    /// </summary>
    public void AddToDiagnosticReport(DiagnosticReport report, DomainResource specimen, Observation investigation, string patientId)
    {
      // Context and Issued are copied from the report, so the report's own fields must be set
      // before tests are added. Both reference range bounds are built from MinRange and MaxRange
      // with the result's units, so with no numeric value the bounds have no units.
      var test = new Observation
      {
        Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Observation-1"),
        Id = Utils.StripGuid(GUID),
        Status = ObservationStatus.Final,
        Code = this.CreateCodeableConcept(),
        Subject = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientId),
        Context = report.Context,
        Issued = report.Issued,
        Performer = ResponsibleUser.ResourceReferenceAsList(FhirResourceReference.Practitioner),
        Interpretation = Abnormal.ToAbnormalCode(),
        Value = NumericValue.ToQuantity(),
        Comment = UserComment,
        ReferenceRange = RangeInformationList?.Select(r => new Observation.ReferenceRangeComponent
        {
          Low = r.MinRange.ToSimpleQuantity(NumericValue?.Units),
          High = r.MaxRange.ToSimpleQuantity(NumericValue?.Units),
        }).ToList(),
        Specimen = specimen.AsContainedReference(),
      };
      report.Contained.Add(test);
      // The test lives in the report's Contained list, not in the investigation. The
      // investigation's Related list is created on first use, then given a has-member link to the
      // test.
      report.Result.Add(test.AsContainedReference());
      (investigation.Related ??= new List<Observation.ObservationRelatedComponent>()).Add(new Observation.ObservationRelatedComponent
      {
        Type = Observation.ObservationRelationshipType.HasMember,
        Target = test.AsContainedReference(),
      });
    }
  }

  public partial class PatientMatches
  {
    /// <summary>
    /// Each matching patient takes its DBID as the resource id and gets no status; an empty or null
    /// number keeps every match.
    /// </summary>
    public Bundle ToFhir3Bundle(string checkMatchesNhsNumber)
    {
      var bundle = FhirUtils3.EmptyBundle("Emis");
      foreach (var patient in Matches(checkMatchesNhsNumber))
      {
        bundle.AddResourceEntry(patient.ToFhir3(patient.DBID, (StatusType)null));
      }

      return bundle;
    }
  }
}
