// Replacement for fastJSON (no registry serves it): JSON.Instance.Parse hands on to
// System.Text.Json and gives the types its callers cast to: Dictionary<string, object>,
// List<object>, long for integers, double, string, bool and null.
using System.Collections.Generic;
using System.Text.Json;

namespace fastJSON
{
    public class JSON
    {
        public static readonly JSON Instance = new JSON();

        public object Parse(string json)
        {
            using (var doc = JsonDocument.Parse(json))
                return convert(doc.RootElement);
        }

        static object convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = convert(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new List<object>();
                    foreach (var i in e.EnumerateArray()) l.Add(convert(i));
                    return l;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    return e.TryGetInt64(out long n) ? n : e.GetDouble();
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
