/*
 * Typed readers over System.Text.Json nodes that never throw for a missing or mistyped key,
 * falling back to empty strings, defaults or empty collections.
 */
using System.Text.Json.Nodes;

namespace SelnoLor;

internal static class JsonUtil
{
    /// <summary>
    /// Returns "" when the key is missing or null, and a non-string value such as 5 comes back as
    /// its JSON text "5".
    /// </summary>
    internal static string S(this JsonObject o, string k) { try { return o[k]?.GetValue<string>() ?? ""; } catch { return o[k]?.ToString() ?? ""; } }
    internal static double D(this JsonObject o, string k, double def = 0)
    {
        var n = o[k]; if (n == null) return def;
        // GetValue fails when the node holds a different type, so each type is tried in turn.
        // Last, text such as "2.5" is parsed with invariant culture, or def is returned.
        try { return n.GetValue<double>(); } catch { }
        try { return n.GetValue<int>(); } catch { }
        try { return n.GetValue<long>(); } catch { }
        return double.TryParse(n.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : def;
    }
    internal static bool B(this JsonObject o, string k, bool def = false) { try { return o[k]?.GetValue<bool>() ?? def; } catch { return def; } }
    internal static JsonObject Obj(this JsonObject o, string k) => o[k] as JsonObject ?? new JsonObject();
    internal static IEnumerable<JsonObject> Objs(this JsonObject o, string k) => (o[k] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
    internal static List<string> Strs(this JsonObject o, string k)
    {
        var list = new List<string>();
        foreach (var item in o[k] as JsonArray ?? new JsonArray())
        {
            try { list.Add(item?.GetValue<string>() ?? ""); } catch { list.Add(item?.ToString() ?? ""); }
        }
        return list;
    }
    internal static string Ser(object o) => System.Text.Json.JsonSerializer.Serialize(o);
}
