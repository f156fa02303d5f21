/*
 * Builds FHIR model objects from the session's users, organisation and locations, plus a
 * conformance statement as raw JSON. A null input gives null, and empty strings give null lists or
 * fields, so the serializer omits them. ToResources collects the practitioner, organisation and
 * patient of a session into one list, skipping whatever is missing.
 */
using System.Collections.Generic;
using Hl7.Fhir.Model;
using Newtonsoft.Json.Linq;

namespace Common
{
    /// <summary>
    /// The session's user, organisation and locations as FHIR resources; the model serves both
    /// FHIR versions, the serializer chooses the form.
    /// </summary>
    public static class SessionConversions
    {
        /// <summary>
        /// Identifier systems for national codes: the SDS user id for practitioners and the ODS
        /// code for organisations.
        /// </summary>
        private const string SdsUserId = "https://fhir.nhs.uk/Id/sds-user-id";
        private const string OdsCode = "https://fhir.nhs.uk/Id/ods-organization-code";

        public static Practitioner ToPractitioner(this User user)
        {
            // A user with only Surname "Smith" gives one name holding just Family; prefix, given
            // names and identifier stay null.
            return user == null ? null : new Practitioner
            {
                Id = user.Id,
                Identifier = NationalCode(SdsUserId, user.NationalCode),
                Name = new List<HumanName>
                {
                    new HumanName
                    {
                        Prefix = AsList(user.Title),
                        Given = AsList(user.Forenames),
                        Family = string.IsNullOrEmpty(user.Surname) ? null : user.Surname
                    }
                }
            };
        }

        public static Organization ToOrganization(this OrgLocation organisation)
        {
            // The organisation's Identifier becomes the resource Id, and its national code becomes
            // the ODS identifier.
            return organisation == null ? null : new Organization
            {
                Id = organisation.Identifier,
                Identifier = NationalCode(OdsCode, organisation.NationalCode),
                Name = organisation.Name
            };
        }

        public static Location ToLocation(this OrgLocation location)
        {
            // Locations carry no identifier list, so a location's national code is not written.
            return location == null ? null : new Location
            {
                Id = location.Identifier,
                Name = location.Name,
                Description = location.Description
            };
        }

        /// <summary>
        /// The software and version of the adapter, as a FHIR conformance statement.
        /// </summary>
        public static string ToConformance(this ClinicalSystemMetadata metadata, string resourceType, string fhirVersion)
        {
            // Built as JSON directly, so the shape does not depend on the model version; the date
            // is the day the metadata object was created.
            return new JObject
            {
                ["resourceType"] = resourceType,
                ["status"] = "active",
                ["date"] = metadata.Date.ToString("yyyy-MM-dd"),
                ["kind"] = "instance",
                ["software"] = new JObject { ["name"] = metadata.Software, ["version"] = metadata.Version },
                ["fhirVersion"] = fhirVersion,
                ["format"] = new JArray("json")
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// The current user, organisation and patient (when there is one) of the session.
        /// </summary>
        public static List<Resource> ToResources(this IClinicalSystemSession session)
        {
            var resources = new List<Resource>();
            // Only a ClinicalSystemSession supplies user and organisation; any other
            // implementation contributes just the patient, if any.
            var clinicalSession = session as ClinicalSystemSession;
            AddIfNotNull(resources, clinicalSession?.CurrentUser.ToPractitioner());
            // A stored FHIR organisation wins when it is a Resource; otherwise ThisOrganisation is
            // converted, and null there adds nothing.
            AddIfNotNull(resources, clinicalSession?.ThisOrganisationAsFhir as Resource ?? clinicalSession?.ThisOrganisation.ToOrganization());
            // A patient id of "0" counts as no patient.
            if (!string.IsNullOrEmpty(session.CurrentPatientId) && session.CurrentPatientId != "0")
            {
                // The patient resource carries only its Id.
                resources.Add(new Patient { Id = session.CurrentPatientId });
            }

            return resources;
        }

        private static void AddIfNotNull(List<Resource> resources, Resource resource)
        {
            if (resource != null) resources.Add(resource);
        }

        /// <summary>
        /// Null rather than an empty list, so the serializer leaves the element out.
        /// </summary>
        private static List<string> AsList(string value) => string.IsNullOrEmpty(value) ? null : new List<string> { value };

        private static List<Identifier> NationalCode(string system, string code)
        {
            return string.IsNullOrEmpty(code) ? null : new List<Identifier> { new Identifier { System = system, Value = code } };
        }
    }
}
