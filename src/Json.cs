using System.Text.Json;

namespace DorroBex;

/// <summary>
/// Reading the gateway's JSON. Every helper is safe on a default (undefined) element and on
/// non-objects, so a missing or mistyped value gives the fallback instead of throwing.
/// </summary>
public static class Json
{
    /// <summary>The named value, or an undefined element when el is not an object or lacks it.</summary>
    private static JsonElement Get(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) ? v : default;

    /// <summary>The named object, or an undefined element when it is missing or not an object.</summary>
    public static JsonElement Obj(JsonElement el, string name) =>
        Get(el, name) is { ValueKind: JsonValueKind.Object } v ? v : default;

    /// <summary>
    /// The named string. A present empty string stays "" (callers fall back on it themselves); def
    /// is for a missing or null value (and an object or array). Numbers and flags give their
    /// JSON text.
    /// </summary>
    public static string Str(JsonElement el, string name, string def = "") => Get(el, name) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString()!,
        { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } v => v.GetRawText(),
        _ => def,
    };

    /// <summary>True only for JSON true; a missing flag counts as false.</summary>
    public static bool Bool(JsonElement el, string name) => Get(el, name).ValueKind == JsonValueKind.True;

    /// <summary>Whether the value is present and not null.</summary>
    public static bool Has(JsonElement el, string name) =>
        Get(el, name).ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);

    /// <summary>The named array's elements, or none when the value is not an array.</summary>
    public static IEnumerable<JsonElement> Arr(JsonElement el, string name) =>
        Get(el, name) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>The named whole number, or def when it is missing or not an integer.</summary>
    public static int Int(JsonElement el, string name, int def) =>
        Get(el, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var i) ? i : def;
}
