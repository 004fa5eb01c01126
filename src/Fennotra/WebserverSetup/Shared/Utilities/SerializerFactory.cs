/*
 * Returns a new JsonSerializer as the ISerializer on each Create call.
 */
namespace Fennotra.WebserverSetup.Shared.Utilities
{
    public class SerializerFactory
    {
        public static ISerializer Create()
        {
            return new JsonSerializer();
        }
    }
}
