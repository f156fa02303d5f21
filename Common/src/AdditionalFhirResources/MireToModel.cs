using System;
using Hl7.Fhir.Model;

namespace AdditionalFhirResources
{
    public static class MireToModel
    {
        /// <summary>
        /// Lets the DSTU1 parser build this namespace's resources; registering again changes nothing.
        /// </summary>
        public static void RegisterAdditionalTypesWithFhirSerializer()
        {
            ModelInfo.RegisterResourceType("Slot", typeof(Slot));
            ModelInfo.RegisterResourceType("Schedule", typeof(Schedule));
            ModelInfo.RegisterResourceType("Appointment", typeof(Appointment));
        }
    }

    public static class FhirSystemTime
    {
        public static DateTimeOffset Now()
        {
            return DateTimeOffset.Now;
        }
    }
}
