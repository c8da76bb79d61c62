// Stand-in for the outside BelsaTra JSON helper, handing on to Newtonsoft.Json.
// Parsed JSON comes back as Dictionary<string, object> for an object, List<object> for an array
// and plain values as they are.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelsaTra.Utils
{
    public class Json
    {
        public static readonly Json Instance = new Json();

        static readonly JsonSerializerSettings parseSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public object Parse(string json)
        {
            return ToPlain(JsonConvert.DeserializeObject<JToken>(json, parseSettings));
        }

        public object ToObject(string json)
        {
            return Parse(json);
        }

        public string ToJSON(object obj, bool unused)
        {
            return ToJSON(obj, unused, false, false, true);
        }

        // Newtonsoft has nothing to act on for the three unused flags: they are accepted for the callers.
        public string ToJSON(object obj, bool unused1, bool unused2, bool unused3, bool serializeNullValues)
        {
            JToken token = JToken.FromObject(obj);
            if (!serializeNullValues && token is JContainer container)
            {
                // Newtonsoft's NullValueHandling leaves dictionary entries alone, so null entries are removed here
                foreach (JProperty property in container.Descendants().OfType<JProperty>().Where(p => p.Value.Type == JTokenType.Null).ToList())
                {
                    property.Remove();
                }
            }
            return token.ToString(Formatting.None);
        }

        static object ToPlain(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    return obj.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JArray array:
                    return array.Select(ToPlain).ToList();
                default:
                    return ((JValue)token)?.Value;
            }
        }
    }
}
