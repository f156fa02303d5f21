namespace Common
{
    /// <summary>
    /// The resource names that references are built from, e.g. "Patient/12".
    /// </summary>
    public static class FhirResourceReference
    {
        public const string Patient = "Patient";
        public const string Practitioner = "Practitioner";
        public const string Encounter = "Encounter";
        public const string Location = "Location";
        public const string Binary = "Binary";
        public const string Specimen = "Specimen";
        public const string Schedule = "Schedule";
        public const string AppointmentSlot = "Slot";
    }
}
