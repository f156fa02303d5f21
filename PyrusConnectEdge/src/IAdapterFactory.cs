/*
 * Adapter types a connection string may name, and a pool contract extended with configuration.
 */
namespace com.mireto.pyrusconnect.edge {
    public enum AdapterType {
        Mock,
        EmisWeb,
        InpsVision,
        TppSystmOne,
        Appointment
    }

    public interface IAdapterFactory : IAdapterPool {
        void Config(string configUrl);
    }
}
