/*
 * Turns the clinical system's metadata, session, organisations, users and locations into FHIR STU3
 * JSON. A session becomes a collection bundle. The bundle and each single resource go through
 * Serialize, where null gives an empty string.
 */
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir3
{
    /// <summary>
    /// Writes the session's objects as FHIR STU3 JSON.
    /// </summary>
    public class JsonConverter3 : IDataConverter
    {
        /// <summary>
        /// STU3 names the conformance resource CapabilityStatement.
        /// </summary>
        public string FromMetadata(ClinicalSystemMetadata metadata) => metadata.ToConformance("CapabilityStatement", "3.0.1");

        public string FromSession(IClinicalSystemSession session)
        {
            var bundle = new Bundle { Type = Bundle.BundleType.Collection };
            foreach (var resource in session.ToResources())
            {
                // The full url is the type name then the id, so a Patient with Id "12" gets
                // "Patient/12".
                bundle.AddResourceEntry(resource, $"{resource.GetType().Name}/{resource.Id}");
            }

            return Serialize(bundle);
        }

        public string FromOrganisation(OrgLocation organisation) => Serialize(organisation.ToOrganization());

        public string FromUser(User user) => Serialize(user.ToPractitioner());

        public string FromLocation(OrgLocation location) => Serialize(location.ToLocation());

        public object ToOrganization(OrgLocation organisation) => organisation.ToOrganization();

        /// <summary>
        /// Takes Base so the bundle can use it too.
        /// </summary>
        private static string Serialize(Base resource) => resource == null ? string.Empty : new FhirJsonSerializer().SerializeToString(resource);
    }
}
