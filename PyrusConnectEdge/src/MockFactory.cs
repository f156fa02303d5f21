/*
 * Supplies the adapter for the Mock type as a new instance on each call, built without regard to
 * the connection string. Its reads forward to the static stubs, with all three patient searches
 * sharing one, and writes, location lookups and value set lookups throw NotImplementedException.
 */
using System;
using ClinicalSystemWrapper;
using Common;

namespace com.mireto.pyrusconnect.edge {
    /// <summary>
    /// Only private stubs that return null are declared here; the mock adapter answers through
    /// them.
    /// </summary>
    public static class MockFactory {

        /// <summary>
        /// The connection string is accepted to match the other adapters' construction but is not
        /// used.
        /// </summary>
        public static IClinicalSystemAdapter CreateClinicalSystemAdapter(string connectionString) {
            return new MockAdapter();
        }

        private static string GetPatient(string id) {
            return null;
        }

        private static string GetPatientRecord(string id) {
            return null;
        }

        private static string PatientSearch(string query) {
            return null;
        }

        private static string GetOrganization(string query) {
            return null;
        }

        private static string GetUser(string query) {
            return null;
        }

        private static string GetCurrentSession() {
            return null;
        }

        private static string GetMetadata() {
            return null;
        }

        private class MockAdapter : IClinicalSystemAdapter {
            public string Metadata => GetMetadata();
            public string CurrentSession => GetCurrentSession();
            public string FindPatientByIdentifier(string identifier) => PatientSearch(identifier);
            public string FindPatientByBirthDate(string birthdate) => PatientSearch(birthdate);
            /// <summary>
            /// Blank parts are trimmed away: forenames "" and surname "Smith" give "Smith", while
            /// "Jo" and "Smith" give "Jo Smith".
            /// </summary>
            public string FindPatientByName(string surname, string forenames) => PatientSearch($"{forenames} {surname}".Trim());
            public string GetPatientDemographics(string patientId) => GetPatient(patientId);
            public string GetPatientRecord(string patientId) => MockFactory.GetPatientRecord(patientId);
            public void AddToPatientRecord(string patientId, string data, string operation = null) => throw new NotImplementedException();
            public string GetOrganisation(string identifier) => GetOrganization(identifier);
            public string GetUser(string identifier) => MockFactory.GetUser(identifier);
            public string GetLocation(string identifier) => throw new NotImplementedException();
            public string GetValueSet(string identifier) => throw new NotImplementedException();
            /// <summary>
            /// Declared to satisfy the interface; nothing in this class raises it.
            /// </summary>
            public event LoginDetails RequestLoginDetails;
        }
    }
}
