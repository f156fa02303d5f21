namespace Common
{
    /// <summary>
    /// The resources that references point at, e.g. "Patient/12".
    /// </summary>
    public enum FhirResourceReference
    {
        Patient,
        Practitioner,
        Encounter,
        Location,
        Binary,
        Specimen,
        Schedule,
        AppointmentSlot
    }

    public static class FhirResourceReferenceExtensions
    {
        /// <summary>
        /// The FHIR resource name: the member's name, but "Slot" for AppointmentSlot.
        /// </summary>
        public static string ResourceName(this FhirResourceReference reference)
        {
            return reference == FhirResourceReference.AppointmentSlot ? "Slot" : reference.ToString();
        }
    }
}
