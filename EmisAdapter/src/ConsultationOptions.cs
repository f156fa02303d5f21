/*
 * Holds the settings shared while one consultation record is built: the user, whether the target
 * is EmisWeb, the coding scheme, the encounter date and two counters. SetEncounterDate or
 * EncounterDateFromFhir must run before Date or the encounter-date fallbacks are read, or those
 * return null. RefId is a running counter that callers advance with IncRefId and roll back with
 * DecRefId. GroupId has a value only between IncGroupId and DisableGroupId. The location and
 * person list builders read User and its Organisation.
 */
using System;
using System.Collections.Generic;
using Common;
using EmisAdapter.EmisFhir1;

namespace EmisAdapter
{
  public class ConsultationOptions
  {
    private int _refId;
    private int _groupId;
    private bool _groupIdEnabled;
    public const short DefaultDatePart = 0;
    public const short DateTimeDatePart = 4;
    private string _encounterDateTime;
    private string _encounterDateOnly;

    public User User { get; private set; }
    public bool IsEmisWeb { get; private set; }

    public string CodingScheme { get; private set; }

    public string Date => EncounterDateIncludesTime ? _encounterDateTime : _encounterDateOnly;

    public short DatePart => EncounterDateIncludesTime ? DateTimeDatePart : DefaultDatePart;

    public bool EncounterDateIncludesTime { get; private set; }

    /// <summary>
    /// DateTime.MinValue means no event date, so it falls back to the date-only encounter string.
    /// </summary>
    public string EventDateOrEncounterDate(DateTime eventDate)
    {
      return eventDate != DateTime.MinValue ? eventDate.ToDefaultDateString() : _encounterDateOnly;
    }

    public string EventDateOrEncounterDate(string eventDate)
    {
      return EventDateOrEncounterDate(DateUtils.DefaultDateStringToDate(eventDate));
    }

    public string FhirToEventDateOrEncounterDate(string fhirDate)
    {
      return EventDateOrEncounterDate(DateUtils.FhirDateToDate(fhirDate));
    }

    /// <summary>
    /// A null offset becomes default(DateTimeOffset), whose DateTime is MinValue, so it takes the
    /// encounter date.
    /// </summary>
    public string EventDateOrEncounterDate(DateTimeOffset? eventDate)
    {
      return EventDateOrEncounterDate(eventDate.GetValueOrDefault().DateTime);
    }

    /// <summary>
    /// Uses the end of the period, and uses start only when end converts to DateTime.MinValue.
    /// </summary>
    public void EncounterDateFromFhir(string start, string end = null)
    {
      DateTime date = DateUtils.FhirToDateTime(end);
      if (date == DateTime.MinValue)
      {
        date = DateUtils.FhirToDateTime(start);
      }

      SetEncounterDate(date);
    }

    public void SetEncounterDate(DateTime date)
    {
      // A UTC kind or any time other than midnight counts as having a time, so 10:30 local does
      // and 00:00 local does not.
      EncounterDateIncludesTime = (date.Kind == DateTimeKind.Utc || date.TimeOfDay != TimeSpan.Zero);
      _encounterDateTime = EncounterDateIncludesTime ? date.ToLongDateTimeString() : date.ToDefaultDateString();
      _encounterDateTime = _encounterDateTime ?? String.Empty;
      // The date-only form is at most the first 10 characters of the full string.
      _encounterDateOnly = Utils.ToMaxLength(_encounterDateTime, 10) ?? String.Empty;
    }

    public string RefId
    {
      get
      {
        // A value below 1 is raised to 1 when read, so a new instance reports "1" and an extra
        // DecRefId is undone.
        if (_refId < 1)
        {
          _refId = 1;
        }

        return _refId.ToString("D");
      }
    }

    public string GroupId
    {
      get
      {
        // The count is kept when disabled, so the next IncGroupId carries on from it.
        if (!_groupIdEnabled || _groupId <= 0)
        {
          return null;
        }

        return _groupId.ToString("D");
      }
    }

    public ConsultationOptions()
    {
      _refId = 0;
      _groupId = 0;
      _groupIdEnabled = false;
    }

    public static ConsultationOptions Create(User user, bool isEmisWeb, string codingScheme)
    {
      // Any value other than exactly "SNOMED", null or a different casing included, becomes
      // "READ2".
      if (codingScheme != "SNOMED")
      {
        codingScheme = "READ2";
      }

      return new ConsultationOptions
      {
        User = user,
        IsEmisWeb = isEmisWeb,
        CodingScheme = codingScheme,
      };
    }

    public void IncRefId()
    {
      _refId++;
    }

    public void DecRefId()
    {
      _refId--;
    }

    public void IncGroupId()
    {
      _groupIdEnabled = true;
      _groupId++;
    }

    public void DisableGroupId()
    {
      _groupIdEnabled = false;
    }

    public IdentType UserAsIdentityType()
    {
      return User != null ? new IdentType { RefID = User.Id, GUID = User.Guid } : null;
    }

    public AuthorType UserAsAuthorType()
    {
      var identType = UserAsIdentityType();
      return identType != null ? new AuthorType { User = identType } : null;
    }

    public List<LocationType> CreateDefaultLocationList()
    {
      string locationTypeRefId = LocationTypeRefIdGpSurgery();
      return new List<LocationType>
      {
        new LocationType
        {
          RefID = User.Organisation.Identifier,
          GUID = User.Organisation.Guid,
          LocationName = User.Organisation.Name,
          LocationTypeID = new IdentType { RefID = locationTypeRefId }
        }
      };
    }

    public List<TypeOfLocationType> CreateDefaultLocationTypeList()
    {
      string locationTypeRefId = LocationTypeRefIdGpSurgery();
      string locationTypeGuid = LocationTypeGuidGpSurgery();
      return new List<TypeOfLocationType>
      {
        new TypeOfLocationType
        {
          RefID = locationTypeRefId,
          GUID = locationTypeGuid,
          Description = "G.P.Surgery"
        }
      };
    }

    public string LocationTypeGuidGpSurgery()
    {
      return IsEmisWeb ? "357EFD4F-7912-DE6E-13B8-D3FACED28522" : null;
    }

    public string LocationTypeRefIdGpSurgery()
    {
      return IsEmisWeb ? "1672871000006114" : "1";
    }

    public List<PersonType> CreateDefaultPersonList()
    {
      return new List<PersonType>
      {
        new PersonType
        {
          RefID = User.Id,
          GUID = User.Guid
        }
      };
    }
  }
}
