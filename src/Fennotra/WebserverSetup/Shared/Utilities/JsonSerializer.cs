/*
 * Implements ISerializer with JavaScriptSerializer, converting objects to and from JSON text.
 */
using System.Web.Script.Serialization;

namespace Fennotra.WebserverSetup.Shared.Utilities
{
    public class JsonSerializer : ISerializer
    {
        public T Deserialize<T>(string jsonstring) where T : class
        {
            // A new serializer is built on each call, so calls share no state.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(jsonstring);
        }

        public string Serialize<T>(T input) where T : class
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(input);
        }
    }
}
