/*
 * Keeps the session's current user and organisation, built from XML replies. The setters may run
 * in either order. A user takes whatever organisation is set at the time, and a later organisation
 * updates the current user's link. An empty or null reply clears the value instead of failing.
 */
using System.Xml.Linq;
using Common;

namespace EmisAdapter
{
    /// <summary>
    /// The logged-on EMIS session. The current user and organisation come from the replies of
    /// GetCurrentUser and GetOrganisation, e.g.
    /// &lt;CurrentUser&gt;&lt;DBID&gt;1&lt;/DBID&gt;&lt;GUID/&gt;&lt;Title/&gt;&lt;FirstNames/&gt;&lt;LastName/&gt;&lt;NationalCode/&gt;&lt;Role/&gt;&lt;/CurrentUser&gt; and
    /// &lt;Organisation&gt;&lt;DBID&gt;5&lt;/DBID&gt;&lt;GUID/&gt;&lt;Name/&gt;&lt;NationalCode/&gt;&lt;/Organisation&gt;.
    /// </summary>
    public class EmisSession : ClinicalSystemSession
    {
        public void SetCurrentUser(string xml)
        {
            var user = Parse(xml);
            CurrentUser = user == null ? null : new User
            {
                Id = user.Content("DBID"),
                Guid = user.Content("GUID"),
                Title = user.Content("Title"),
                Forenames = user.Content("FirstNames"),
                Surname = user.Content("LastName"),
                NationalCode = user.Content("NationalCode"),
                Role = user.Content("Role"),
                Organisation = ThisOrganisation
            };
            // The user, or null after an empty reply, is passed on to AddUser in the base session.
            AddUser(CurrentUser);
        }

        public void SetOrganisation(string xml)
        {
            var organisation = Parse(xml);
            ThisOrganisation = organisation == null ? null : new OrgLocation
            {
                Identifier = organisation.Content("DBID"),
                Guid = organisation.Content("GUID"),
                Name = organisation.Content("Name"),
                NationalCode = organisation.Content("NationalCode")
            };
            if (CurrentUser != null) CurrentUser.Organisation = ThisOrganisation;
        }

        /// <summary>
        /// Only null and empty strings give null here; any other text goes to XElement.Parse as it
        /// is.
        /// </summary>
        private static XElement Parse(string xml) => string.IsNullOrEmpty(xml) ? null : XElement.Parse(xml);
    }
}
