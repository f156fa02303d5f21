using System;
using System.Linq;
using Hl7.Fhir.Model;

namespace Fhir3
{
    /// <summary>
    /// The entries of a posted STU3 bundle to file in the record.
    /// </summary>
    public static class Fhir3Precis
    {
        /// <summary>
        /// A null operation keeps the entries that hold a resource; any other keeps the entries whose
        /// request method is the operation, e.g. "PUT".
        /// </summary>
        public static Bundle ApplyOperation(Bundle bundle, string operation)
        {
            bundle.Entry = bundle.Entry
                .Where(e => operation == null
                    ? e?.Resource != null
                    : string.Equals(e?.Request?.Method?.ToString(), operation, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return bundle;
        }
    }
}
