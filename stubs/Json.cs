// Stand-in for the host's JSON helpers; it hands the work on to Newtonsoft.Json.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Kingdee.BOS.JSON
{
    /// <summary>A JSON object: the posted keys and their values.</summary>
    public class JSONObject : Dictionary<string, object>
    {
    }

    public static class KDObjectConverter
    {
        public static string SerializeObject(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>An empty text gives null.</summary>
        public static T DeserializeObject<T>(this string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
