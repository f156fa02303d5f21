using Common;
using EmisAdapter.EmisFhir1;
using EmisAdapter.EmisFhir3;

namespace EmisAdapter
{
    /// <summary>
    /// The adapter for EMIS Web: logs on at the connection string's Address and OrgId with its
    /// user and password.
    /// </summary>
    public class EmisWebAdapter : EmisAdapterCommon
    {
        public EmisWebAdapter(IEmisXmlConverter dataConverter, string connectionString) : base(dataConverter, connectionString)
        {
            OrgId = ConnectionSettings.GetItem("OrgId");
        }

        /// <summary>
        /// Reads the settings on every initialisation, so a header that changed them takes effect
        /// at the next logon.
        /// </summary>
        protected override void Initialise()
        {
            User = ConnectionSettings.GetItem("user");
            Password = ConnectionSettings.GetItem("password");
            OrgId = ConnectionSettings.GetItem("OrgId");
            EmisApi.InitialiseWithId(ConnectionSettings.GetItem("Address"), OrgId, SupplierId, out _, out _);
        }
    }

    /// <summary>
    /// Chooses the converter for the FHIR version of the settings.
    /// </summary>
    public static class EmisJsonConverter
    {
        public static void TryCreate3(ConnectionSettings settings, ref IEmisXmlConverter converter)
        {
            if (settings.IsStu3) converter = new EmisJsonConverter3();
        }

        public static IEmisXmlConverter Create(ConnectionSettings settings)
        {
            return settings.IsStu3 ? new EmisJsonConverter3() : new EmisJsonConverter1();
        }
    }
}
