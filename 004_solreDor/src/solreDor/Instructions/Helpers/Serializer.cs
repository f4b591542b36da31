using System;
using Newtonsoft.Json;

namespace solreDor.Instructions.Helpers
{
    /// <summary>
    /// Objects as JSON text and back, as the download spider keeps its queue file (and errors).
    /// </summary>
    public static class Serializer
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }

        public static object Deserialize(Type type, string json)
        {
            return JsonConvert.DeserializeObject(json, type);
        }
    }
}
