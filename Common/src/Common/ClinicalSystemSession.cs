using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Common
{
    /// <summary>
    /// What an adapter knows of its logged-on session: the user, the organisation, and the
    /// practitioners and locations it has met in the records it has read.
    /// </summary>
    public class ClinicalSystemSession : IClinicalSystemSession
    {
        private readonly ConcurrentDictionary<string, User> _users = new ConcurrentDictionary<string, User>();
        private readonly ConcurrentDictionary<string, OrgLocation> _locations = new ConcurrentDictionary<string, OrgLocation>();

        public User CurrentUser { get; protected set; }
        IUser IClinicalSystemSession.CurrentUser => CurrentUser;
        public string CurrentUserId => CurrentUser?.Id;
        public string CurrentPatientId { get; set; }

        public OrgLocation ThisOrganisation { get; protected set; }
        public string OrganisationId => ThisOrganisation?.Identifier;

        /// <summary>
        /// The organisation as a FHIR resource of the converter's version.
        /// </summary>
        public object ThisOrganisationAsFhir { get; set; }

        public virtual void Reset()
        {
            CurrentUser = null;
            CurrentPatientId = null;
            ThisOrganisation = null;
            ThisOrganisationAsFhir = null;
            _users.Clear();
            _locations.Clear();
        }

        public void AddUser(User user)
        {
            if (!string.IsNullOrEmpty(user?.Id)) _users[user.Id] = user;
        }

        public void AddLocation(string id, OrgLocation location)
        {
            if (!string.IsNullOrEmpty(id) && location != null) _locations[id] = location;
        }

        /// <summary>
        /// Finds a practitioner by user id or national code, including the current user.
        /// </summary>
        public User GetPractitioner(string identifier, bool throwIfNotFound = true)
        {
            var user = _users.Values.Concat(new[] { CurrentUser })
                .FirstOrDefault(u => u != null && (u.Id == identifier || (!string.IsNullOrEmpty(u.NationalCode) && u.NationalCode == identifier)));
            if (user == null && throwIfNotFound) throw new ArgumentException("The provided identifier was not found");
            return user;
        }

        public OrgLocation GetLocation(string identifier)
        {
            if (identifier != null && _locations.TryGetValue(identifier, out var location)) return location;
            throw new ArgumentException("The provided identifier was not found");
        }
    }

    public class User : IUser
    {
        public string Id { get; set; }
        public string Guid { get; set; }
        public string Title { get; set; }
        public string Forenames { get; set; }
        public string Surname { get; set; }
        public string NationalCode { get; set; }
        public string Role { get; set; }
        public OrgLocation Organisation { get; set; }
    }

    /// <summary>
    /// An organisation or one of its locations.
    /// </summary>
    public class OrgLocation
    {
        public string Identifier { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string NationalCode { get; set; }
        public string Description { get; set; }
    }

    public class ClinicalSystemMetadata
    {
        public string Software => Utils.ClinicalSystemProfile;
        public string Version => Utils.ClinicalSystemVersion;
        public DateTime Date { get; } = DateTime.Now;
    }

    /// <summary>
    /// A schedule (appointment session) as slots and appointments are labelled with it.
    /// </summary>
    public class ScheduleInfo
    {
        public string Id { get; private set; }
        public string Display { get; set; }
        public string DateStr { get; set; }

        /// <summary>
        /// The local offset on the schedule's date, or today when it has none.
        /// </summary>
        public string TimeZoneOffset
        {
            get
            {
                var date = DateStr.DefaultDateStringToDate();
                return (date == DateTime.MinValue ? DateTime.Today : date).GetTimeZoneOffset();
            }
        }

        public static ScheduleInfo Create(string id) => new ScheduleInfo { Id = id };
    }
}
