/*
 * Copies a value by a Json.NET round trip; only serialized members carry over.
 */
namespace WelleRo.Utilities
{
    using Newtonsoft.Json;

    public static class SerializableObjectCopier
    {
        public static T Copy<T>(T data)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(data));
        }
    }
}
