/*
 * Converts reference-type values to JSON strings and back.
 */
namespace Fennotra.WebserverSetup.Shared.Utilities
{
    public interface ISerializer
    {
        T Deserialize<T>(string jsonstring) where T : class;

        string Serialize<T>(T input) where T : class;
    }
}
