/*
 * Declares XML-serialisable classes for the medical record schema, all in one XML namespace so the
 * serialiser maps its elements to them. IdentType gives each item its ids and virtual FHIR
 * conversions that return null unless a subtype overrides them. Coded items, investigations and
 * pathology tests add codes, dates, values and ranges. RegistrationType supplies the demographic
 * helpers that its STU3 patient conversion uses. Many classes declare no members, so their
 * elements deserialise to empty objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Common;
using Hl7.Fhir.Model;

namespace EmisAdapter
{
  /// <summary>
  /// Every record item: its ids and the FHIR conversions that the item types override. An item with
  /// no conversion gives null, and the bundle builders skip it.
  /// </summary>
  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public partial class IdentType
  {
    /// <summary>
    /// The database id. Locations use it as their FHIR id, patient matches use it as the patient
    /// id, and specimens fall back to it.
    /// </summary>
    public string DBID;
    public string RefID;
    /// <summary>
    /// Reports and tests take their FHIR ids from this after Utils.StripGuid.
    /// </summary>
    public string GUID;

    /// <summary>
    /// Null on the base type. Coded items and investigations return their AuthorID, and pathology
    /// tests use it for the performer reference.
    /// </summary>
    internal virtual IdentType ResponsibleUser { get; set; }

    public virtual ResourceEntry ToFhirResourceEntry(string patientId, string consultationId = null, string header = null) => null;

    /// <summary>
    /// An item with no entry gives an empty array rather than null, so callers can flatten the
    /// results without checks.
    /// </summary>
    public virtual IEnumerable<ResourceEntry> ToFhirResourceEntries(string patientId, string consultationId)
    {
      var entry = ToFhirResourceEntry(patientId, consultationId);
      return entry == null ? new ResourceEntry[0] : new[] { entry };
    }

    /// <summary>
    /// The STU3 counterpart of ToFhirResourceEntry. Its null default is what InvestigationType
    /// filters out when gathering events.
    /// </summary>
    public virtual DomainResource ToFhir3(string patientId, string consultationId = null, string header = null) => null;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class CodedItemBaseType : IdentType
  {
    public string AssignedDate;
    public IdentType AuthorID;
    public AuthorType OriginalAuthor;
    public StringCodeType Code;
    public StringCodeType TermID;
    public string DisplayTerm;
    public string DescriptiveText;
    public ProblemType Problem;
    [XmlArrayItem("Qualifier", IsNullable = false)]
    public List<QualifierType> QualifierList;

    internal override IdentType ResponsibleUser => AuthorID;

    /// <summary>
    /// Both date views are derived from the AssignedDate string on every read, so they always
    /// follow it.
    /// </summary>
    public DateTimeOffset? DateAndTime => DateUtils.DefaultDateStringToNullableDate(AssignedDate);

    public string FhirDateTime => DateUtils.ConvertDefaultDateToFhirDate(AssignedDate);

    /// <summary>
    /// XmlSerializer calls ShouldSerialize methods named after a member, so a null or empty
    /// qualifier list writes no element at all.
    /// </summary>
    public virtual bool ShouldSerializeQualifierList() => QualifierList != null && QualifierList.Count > 0;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class StructuredIdentType : IdentType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class AuthorType
  {
    public IdentType User;
    public string SystemDate;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public enum StringCodeTypeScheme { READ2, SNOMED }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class StringCodeType
  {
    public string Value;
    /// <summary>
    /// There are only two schemes, so SchemeOfSystem maps every coding system that is not SNOMED to
    /// READ2.
    /// </summary>
    public StringCodeTypeScheme Scheme;
    public string Term;
    public string MapCode;
    public string MapScheme;

    /// <summary>
    /// A FHIR coding as a code (Read codes lose their trailing dots) or, with isTermId, as the term
    /// id, which keeps the code as sent. No coding gives null.
    /// </summary>
    public static StringCodeType Create(Coding coding, bool isTermId)
    {
      // A coding with no code, or no coding at all, gives null, so callers must allow for a
      // missing code.
      if (string.IsNullOrEmpty(coding?.Code)) return null;
      return new StringCodeType
      {
        Value = isTermId ? coding.Code : CodeScheme.ReadCodeToEmisCode(coding.Code),
        Scheme = EmisUtils.SchemeOfSystem(coding.System),
        Term = coding.Display
      };
    }
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class IntegerCodeType
  {
    public string Value;
    public string Scheme;
    public string Term;
    public string MapCode;
    public string MapScheme;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class NumericValueType
  {
    public double Value;
    public string Units;
    public string Operator;
    public double NumericMinimum;
    /// <summary>
    /// These follow the serialiser's Specified pattern: NumericMinimum and NumericMaximum are
    /// written only when their flag is true, and reading the element sets the flag.
    /// </summary>
    [XmlIgnore] public bool NumericMinimumSpecified;
    public double NumericMaximum;
    [XmlIgnore] public bool NumericMaximumSpecified;

    public static NumericValueType Create(decimal? value, string units)
    {
      // A null value gives null. The decimal is converted to double, and both limits stay
      // unspecified.
      return value == null ? null : new NumericValueType { Value = (double)value.Value, Units = units };
    }
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class QualifierType
  {
    public IntegerCodeType Group;
    public IntegerCodeType QualifierItemID;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class ProblemType
  {
    public sbyte ProblemStatus;
    /// <summary>
    /// When this is false, ProblemStatus is left at 0, which ProblemStatusAsText shows as "Past".
    /// Significance has no such flag.
    /// </summary>
    [XmlIgnore] public bool ProblemStatusSpecified;
    public sbyte Significance;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class EDIComment
  {
    public string FTX;
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class MedicationTypeDrug
  {
    /// <summary>
    /// The serialiser chooses the type by element name: Preparation gives an IntegerCodeType and
    /// Mixture a MixtureType, so readers must test Item's type.
    /// </summary>
    [XmlElement("Preparation", typeof(IntegerCodeType))]
    [XmlElement("Mixture", typeof(MixtureType))]
    public object Item;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class MixtureType
  {
    public string MixtureName;
  }

  /// <summary>
  /// An issue of a medication course; it is converted as a repeat issue of that medication.
  /// </summary>
  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public partial class IssueType : MedicationType
  {
    /// <summary>
    /// The GUID of the medication this was issued from.
    /// </summary>
    public string OldGUID;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class InvestigationTypeBase : IdentType
  {
    public StringCodeType Code;
    public StringCodeType TermID;
    public string DisplayTerm;
    public string SpecimenID;
    public string SpecimenType;
    public string Abnormal;
    public string UserComment;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  [XmlRoot(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord", IsNullable = true)]
  public partial class InvestigationType : InvestigationTypeBase
  {
    public string AssignedDate;
    public IdentType AuthorID;
    public string DescriptiveText;
    [XmlArrayItem("Event", IsNullable = false)]
    public List<EventType> EventList;

    internal override IdentType ResponsibleUser => AuthorID;

    /// <summary>
    /// Works like ShouldSerializeQualifierList: with no events the EventList element is left out.
    /// </summary>
    public virtual bool ShouldSerializeEventList() => EventList != null && EventList.Count > 0;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public partial class PathologySpecimenType : IdentType
  {
    public string SpecimenType;
    [XmlArrayItem("Investigation", IsNullable = false)]
    public List<PathologyInvestigationType> EDIInvestigationList;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public partial class PathologyTestType : InvestigationTypeBase
  {
    public NumericValueType NumericValue;
    [XmlArrayItem("RangeInformation", IsNullable = false)]
    public List<PathologyTestTypeRangeInformation> RangeInformationList;
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class PathologyTestTypeRangeInformation
  {
    /// <summary>
    /// Kept as text; converting a test turns both bounds into quantities with the test's units.
    /// </summary>
    public string MinRange;
    public string MaxRange;
  }

  /// <summary>
  /// The patient: the demographics that the FHIR patient is written from, and the GPs.
  /// </summary>
  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public partial class RegistrationType : IdentType
  {
    public string Title;
    public string FirstNames;
    public string FamilyName;
    /// <summary>
    /// Kept as text and turned into a FHIR date only when the patient is built.
    /// </summary>
    public string DateOfBirth;

    /// <summary>
    /// M, F, I (indeterminate) or U.
    /// </summary>
    public string Sex;
    /// <summary>
    /// May contain spaces. Both the patient identifier and the match check strip them first.
    /// </summary>
    public string NhsNumber;
    public AddressType Address;
    public IdentType RegisteredGpID;
    public IdentType UsualGpID;

    /// <summary>
    /// The practice as a FHIR resource, set from the session before conversion.
    /// </summary>
    [XmlIgnore] public Organization Organisation;

    /// <summary>
    /// The usual GP wins, and the registered GP is used only when no usual GP is set.
    /// </summary>
    public IdentType CareProvider => UsualGpID ?? RegisteredGpID;

    private List<HumanName> HumanNames()
    {
      // Forenames are split on spaces with empty parts dropped, so "Mary  Ann" gives two given
      // names and a null FirstNames leaves Given null.
      var given = FirstNames?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      // An empty title gives no prefix list rather than an empty prefix.
      var prefix = string.IsNullOrEmpty(Title) ? null : new List<string> { Title };
      return new List<HumanName> { new HumanName { Family = FamilyName, Given = given, Prefix = prefix } };
    }

    private AdministrativeGender? GenderCode()
    {
      // Matching is case-sensitive. "I" maps to Other, and anything else, including lower case or
      // null, leaves the gender unset.
      switch (Sex)
      {
        case "M":
          return AdministrativeGender.Male;
        case "F":
          return AdministrativeGender.Female;
        case "I":
          return AdministrativeGender.Other;
        case "U":
          return AdministrativeGender.Unknown;
        default:
          return null;
      }
    }

    private ResourceReference OrganisationReference()
    {
      // A reference exists only when Organisation has an id, e.g. id "5" gives "Organization/5".
      return string.IsNullOrEmpty(Organisation?.Id)
        ? null
        : new ResourceReference { Reference = "Organization/" + Organisation.Id };
    }

    private static void AddStatusExtension(IExtendable patient, StatusType status)
    {
      if (status == null) return;
      // Code and display are copied as given, so a status with a null Value still adds the
      // extension.
      patient.AddExtension("http://fhir.mireto.com/registrationStatus", new Coding
      {
        System = "http://www.e-mis.com/emisopen/MedicalRecord/RegistrationStatus",
        Code = status.Value,
        Display = status.Description
      });
    }
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class AddressType
  {
    public string HouseNameFlat;
    public string Street;
    public string Village;
    public string Town;
    public string County;
    public string PostCode;

    /// <summary>
    /// Town, county and postcode have their own FHIR fields, so only the three street-level parts
    /// become lines, with empty ones dropped. For example, a record with no house name gives Street
    /// then Village.
    /// </summary>
    public List<string> Lines() => new[] { HouseNameFlat, Street, Village }.Where(l => !string.IsNullOrEmpty(l)).ToList();
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class RegistrationStatusType
  {
    public StatusType CurrentStatus;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class StatusType
  {
    public string Value;
    public string Description;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  [XmlRoot("PatientMatches", Namespace = "http://www.e-mis.com/emisopen/MedicalRecord", IsNullable = false)]
  public partial class PatientMatches
  {
    [XmlArrayItem("Patient", IsNullable = false)]
    public List<RegistrationType> PatientList;

    /// <summary>
    /// The matches whose NHS number, without spaces, is the one searched for; all of them when
    /// there is nothing to check.
    /// </summary>
    private IEnumerable<RegistrationType> Matches(string checkMatchesNhsNumber)
    {
      // A missing PatientList counts as empty. Only the patient's number has its spaces removed,
      // so the searched number must already be spaceless: "1234567890" matches a patient holding
      // "123 456 7890", but "123 456 7890" matches nobody.
      return (PatientList ?? new List<RegistrationType>())
        .Where(p => string.IsNullOrEmpty(checkMatchesNhsNumber) || p.NhsNumber?.Replace(" ", string.Empty) == checkMatchesNhsNumber);
    }
  }

  /// <summary>
  /// A member of the practice's staff as the record names them.
  /// </summary>
  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public partial class PersonType : IdentType
  {
    public string Title;
    public string FirstNames;
    public string LastName;
    public string NationalCode;
    public string Role;

    /// <summary>
    /// Copies the staff fields into a User; unlike the session's current user, it is given no
    /// organisation.
    /// </summary>
    public User CreatePractitioner()
    {
      return new User
      {
        Id = DBID,
        Guid = GUID,
        Title = Title,
        Forenames = FirstNames,
        Surname = LastName,
        NationalCode = NationalCode,
        Role = Role
      };
    }
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public partial class LocationType : IdentType
  {
    public string LocationName;
    public IdentType LocationTypeID;

    /// <summary>
    /// The description holds the location type's id until the record swaps in that type's text.
    /// </summary>
    private Location ToLocation()
    {
      // A null LocationTypeID leaves the description null.
      return new Location { Id = DBID, Name = LocationName, Description = LocationTypeID?.DBID };
    }
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class TypeOfLocationType : IdentType
  {
    public string Description;
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class DiaryType : IdentType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class ReferralType : IdentType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class AlertType : IdentType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class NoteType : IdentType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class AppointmentType : IdentType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class TestRequestHeaderType : IdentType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class OriginatorType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class DrugDeliveryType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class ControlledDrugInfoType
  {
  }

  [XmlType(Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class LinkType
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class PolicyListTypePolicyType
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class MedicalRecordTypeRegistrationEntry
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class MedicalRecordTypeMiscellaneousData
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class MedicalRecordTypeMessageInformation
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class PathologyReportTypeIdentifiers
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class PathologyReportTypeOriginalRequestor
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class PathologyReportTypeServiceProvider
  {
  }

  [XmlType(AnonymousType = true, Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
  public class PathologyReportTypeOriginalMessageDetails
  {
  }

  public partial class MedicalRecordType
  {
    private Bundle _bundle;
    private Bundle _bundle3;
  }
}
