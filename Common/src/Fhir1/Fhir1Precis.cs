using System.Linq;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir1
{
    /// <summary>
    /// The entries of a posted DSTU1 bundle to file in the record.
    /// </summary>
    public static class Fhir1Precis
    {
        /// <summary>
        /// A null operation keeps the entries that hold a resource; DSTU1 entries carry no method, so any
        /// other operation keeps every resource entry.
        /// </summary>
        public static Bundle ApplyOperation(string json, string operation)
        {
            var bundle = FhirParser.ParseBundleFromJson(json);
            bundle.Entries = bundle.Entries
                .OfType<ResourceEntry>()
                .Where(e => operation != null || e.Resource != null)
                .Cast<BundleEntry>()
                .ToList();
            return bundle;
        }
    }
}
