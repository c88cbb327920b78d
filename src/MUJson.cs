/*
 * Turns JSON text into plain collections, recursively: objects become Hashtable, arrays become
 * ArrayList, and scalars stay as Json.NET's raw values. Encoding goes the other way through
 * JsonConvert.
 */
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// JSON: 对象 ↔ Hashtable, 数组 ↔ ArrayList
/// </summary>
public class MUJson
{
    public static object jsonDecode(string json)
    {
        // Null or empty input gives null instead of an error.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        try
        {
            // DateParseHandling.None keeps date-looking strings as strings instead of turning them
            // into DateTime.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                JToken token = JToken.ReadFrom(reader);
                // Any token after the first value counts as trailing content, so "{}{}" gives
                // null. Malformed text throws JsonException, which is also mapped to null. The
                // JSON literal null decodes to null as well, so callers cannot tell it from a
                // failure.
                return reader.Read() ? null : ToObject(token);
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static object ToObject(JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                Hashtable table = new Hashtable();
                foreach (JProperty property in ((JObject)token).Properties())
                {
                    table[property.Name] = ToObject(property.Value);
                }
                return table;
            case JTokenType.Array:
                ArrayList list = new ArrayList();
                foreach (JToken item in (JArray)token)
                {
                    list.Add(ToObject(item));
                }
                return list;
            default:
                // Integers come back as long, or BigInteger when too large; fractions come back as
                // double; strings and booleans keep their own types.
                return ((JValue)token).Value;
        }
    }

    public static string jsonEncode(object json)
    {
        return JsonConvert.SerializeObject(json);
    }
}
