// Stand-in for the INPS Vision and TPP SystmOne adapters: they keep their connection string and answer every clinical call with NotSupportedException.
using System;
using Common;

namespace OtherAdapters
{
    public abstract class UnsupportedAdapter : IClinicalSystemAdapter
    {
        private readonly string _system;

        protected UnsupportedAdapter(string system, string connectionString)
        {
            _system = system;
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        private NotSupportedException NotSupported() => new NotSupportedException($"{_system} is not available on this system");

        public string Metadata => throw NotSupported();
        public string CurrentSession => throw NotSupported();
        public string FindPatientByIdentifier(string identifier) => throw NotSupported();
        public string FindPatientByBirthDate(string birthdate) => throw NotSupported();
        public string FindPatientByName(string surname, string forenames) => throw NotSupported();
        public string GetPatientDemographics(string patientId) => throw NotSupported();
        public string GetPatientRecord(string patientId) => throw NotSupported();
        public void AddToPatientRecord(string patientId, string data, string operation = null) => throw NotSupported();
        public string GetOrganisation(string identifier) => throw NotSupported();
        public string GetUser(string identifier) => throw NotSupported();
        public string GetLocation(string identifier) => throw NotSupported();
        public string GetValueSet(string identifier) => throw NotSupported();
        public event LoginDetails RequestLoginDetails;
    }
}

namespace InpsAdapter
{
    public class InpsVisionAdapter : OtherAdapters.UnsupportedAdapter
    {
        public InpsVisionAdapter(string connectionString) : base("INPS Vision", connectionString)
        {
        }
    }
}

namespace TppAdapter
{
    public class TppSystmOneAdapter : OtherAdapters.UnsupportedAdapter
    {
        public TppSystmOneAdapter(string connectionString) : base("TPP SystmOne", connectionString)
        {
        }
    }
}
