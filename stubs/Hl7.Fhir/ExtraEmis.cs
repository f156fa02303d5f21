// Stand-in for the FHIR .NET SDK: the members the EMIS record conversions add (patient address and GPs, specimens, report links).
using System.Collections.Generic;

namespace Hl7.Fhir.Model
{
    /// <summary>
    /// DSTU1 writes the county as State and the post code as Zip; STU3 as District and PostalCode.
    /// </summary>
    public partial class Address : Element
    {
        public List<string> Line { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Zip { get; set; }
    }

    public partial class Patient
    {
        public List<Address> Address { get; set; }
        // DSTU1 name of GeneralPractitioner.
        public List<ResourceReference> CareProvider { get; set; }
        public List<ResourceReference> GeneralPractitioner { get; set; }
        public ResourceReference ManagingOrganization { get; set; }
    }

    public partial class Specimen : DomainResource
    {
        public CodeableConcept Type { get; set; }
        public ResourceReference Subject { get; set; }
    }

    public partial class DiagnosticReport
    {
        private List<ResourceReference> _specimen;

        public List<ResourceReference> Specimen { get => _specimen ??= new List<ResourceReference>(); set => _specimen = value; }
        public string Conclusion { get; set; }
    }

    public partial class Observation
    {
        public enum ObservationRelationshipType { HasMember }

        public partial class ObservationRelatedComponent
        {
            public ObservationRelationshipType? Type { get; set; }
        }
    }
}
