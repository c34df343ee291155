// Stand-in for MiniJSON, the small JSON parser that Unity projects carry: Json.Deserialize hands on to
// System.Text.Json and gives Dictionary<string, object>, List<object>, string, long or double, bool or null.
using System.Collections.Generic;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        // Null when the text is not JSON.
        public static object Deserialize(string json)
        {
            try
            {
                // A null text throws ArgumentNullException here, unlike MiniJSON, which returns
                // null.
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    return ToObject(document.RootElement);
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dictionary = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        dictionary[property.Name] = ToObject(property.Value);
                    }
                    return dictionary;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list.Add(ToObject(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long number;
                    return element.TryGetInt64(out number) ? (object)number : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
