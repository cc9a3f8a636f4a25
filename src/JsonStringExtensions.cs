/*
 * Wraps Newtonsoft.Json so any object serializes to indented JSON text and a JSON string
 * deserializes into a chosen type T.
 */
using Newtonsoft.Json;

namespace TELVANEX.Server
{
    public static class JsonStringExtensions
    {
        public static string SerializeObject_Json(this object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }

        public static T DeserializeObject_Json<T>(this string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }
}
