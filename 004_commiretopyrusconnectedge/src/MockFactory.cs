using ClinicalSystemWrapper;
using Common;

namespace com.mireto.pyrusconnect.edge {
    /// <summary>
    /// Only private stubs that return null are declared here.
    /// </summary>
    public static class MockFactory {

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
    }
}
