/*
 * Holds string settings in layers, where each set can chain to a parent and a missing key falls
 * back up that chain and then to a shared static lookup. Typed getters parse the raw string with
 * invariant culture and throw KeyNotFoundException when nothing is found. Merge flattens several
 * chains into one parentless set, and later layers win.
 */
using System.Globalization;
using System.Text.Json;
namespace RALRAVIK.Contracts;

public sealed class ConfigSet
{
    public string Name { get; set; }
    public ConfigSet? Parent { get; set; }
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

    public ConfigSet(string name, ConfigSet? parent = null) { Name = name; Parent = parent; }

    public static Func<string, string?>? DefaultLookup { get; set; }

    public string? Raw(string key)
        => Values.TryGetValue(key, out var v) ? v : Parent?.Raw(key) ?? DefaultLookup?.Invoke(key);
    /// <summary>
    /// Has ignores DefaultLookup, so it can be false while Raw still returns a value.
    /// </summary>
    public bool Has(string key) => Values.ContainsKey(key) || (Parent?.Has(key) ?? false);
    public void Set(string key, object value) => Values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    public void Unset(string key) => Values.Remove(key);

    public double Float(string key) => double.Parse(Raw(key) ?? throw Missing(key), CultureInfo.InvariantCulture);
    /// <summary>
    /// Math.Round defaults to banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int Int(string key) => (int)Math.Round(Float(key));
    public bool Bool(string key) { var s = Raw(key) ?? throw Missing(key); return s == "1" || s == "true" || s == "True"; }
    public string Str(string key) => Raw(key) ?? throw Missing(key);
    public double PercentOf(string key, double @base)
    { var s = Str(key).Trim(); return s.EndsWith('%') ? double.Parse(s[..^1], CultureInfo.InvariantCulture) / 100.0 * @base : double.Parse(s, CultureInfo.InvariantCulture); }
    public double[] FloatList(string key) => Str(key).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();

    static KeyNotFoundException Missing(string key) => new($"setting '{key}' has no value and no schema default");

    /// Later layers override earlier.
    public static ConfigSet Merge(params ConfigSet?[] layers)
    {
        var result = new ConfigSet("effective", null);
        foreach (var layer in layers)
        {
            if (layer is null) continue;
            foreach (var (k, v) in Flatten(layer)) result.Values[k] = v;
        }
        return result;
    }
    public static IEnumerable<KeyValuePair<string, string>> Flatten(ConfigSet c)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var stack = new Stack<ConfigSet>();
        for (var cur = c; cur != null; cur = cur.Parent) stack.Push(cur); // base first, overlays last
        foreach (var cur in stack) foreach (var kv in cur.Values) map[kv.Key] = kv.Value;
        return map;
    }
    public string ToJson() => JsonSerializer.Serialize(new { name = Name, parent = Parent?.Name, values = Values },
        new JsonSerializerOptions { WriteIndented = true });
}
