/*
 * Turns the clinical system's metadata, session, organisations, users and locations into FHIR
 * DSTU1 JSON. A session becomes a bundle with a new urn:uuid id and the current time, with one
 * entry per session resource. Single resources pass through Serialize, so a conversion that yields
 * null gives an empty string.
 */
using System;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir1
{
    /// <summary>
    /// Writes the session's objects as FHIR DSTU1 JSON.
    /// </summary>
    public class JsonConverter1 : IDataConverter
    {
        public IClinicalSystemAdapter ClinicalSystemAdapter { get; set; }

        public string FromMetadata(ClinicalSystemMetadata metadata) => metadata.ToConformance("Conformance", "0.0.82");

        public string FromSession(IClinicalSystemSession session)
        {
            var bundle = new Bundle("Current session", DateTimeOffset.Now) { Id = new Uri("urn:uuid:" + Guid.NewGuid()) };
            foreach (var resource in session.ToResources())
            {
                // Entry ids are relative, the type name then the id: an Observation with Id "5"
                // becomes "Observation/5".
                bundle.Entries.Add(new ResourceEntry { Id = new Uri($"{resource.GetType().Name}/{resource.Id}", UriKind.Relative), Resource = resource });
            }

            return FhirSerializer.SerializeBundleToJson(bundle);
        }

        public string FromOrganisation(OrgLocation organisation) => Serialize(organisation.ToOrganization());

        public string FromUser(User user) => Serialize(user.ToPractitioner());

        public string FromLocation(OrgLocation location) => Serialize(location.ToLocation());

        /// <summary>
        /// Returns the resource itself, not serialized.
        /// </summary>
        public object ToOrganization(OrgLocation organisation) => organisation.ToOrganization();

        private static string Serialize(Resource resource) => resource == null ? string.Empty : FhirSerializer.SerializeResourceToJson(resource);
    }
}
