using System;
using RALRAVIK.Contracts;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
namespace RALRAVIK.Motion;

/// <summary>
/// Thin typed accessors over `ConfigSet` for motion tuning.
/// Numeric keys tolerate a trailing `%` and comma lists (first token).
/// </summary>
public sealed class Cfg
{
    private readonly ConfigSet _c;
    public Cfg(ConfigSet c) => _c = c;

    public ConfigSet Set => _c;

    /// <summary>Raw string value, or null when missing/blank.</summary>
    public string? Raw(string key) { var v = _c?.Raw(key); return string.IsNullOrWhiteSpace(v) ? null : v.Trim(); }

    public bool Has(string key) => Raw(key) != null;

    /// <summary>First numeric field of the value (strips a trailing `%` if present).</summary>
    public double F(string key, double def)
    {
        // F does not scale by a trailing percent. "50%" gives 50. A whole-value parse is tried
        // first, so "1,2" falls back to the list and yields 1.
        var v = Raw(key); if (v == null) return def;
        if (v.EndsWith('%')) v = v[..^1];
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        var toks = List(v);
        return toks.Length > 0 ? toks[0] : def;
    }

    /// <summary>All numeric fields separated by commas/semicolons (tolerates trailing `%`).</summary>
    public double[] Floats(string key)
    {
        var v = Raw(key); if (v == null) return Array.Empty<double>();
        return List(v);
    }

    /// <summary>
    /// Unparsable tokens are dropped rather than kept as gaps, so "1,x,3" gives [1, 3] and later
    /// indices shift. Spaces do not separate fields here, unlike IntList.
    /// </summary>
    private static double[] List(string s) => s
        .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(x => double.TryParse(x.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN)
        .Where(v => !double.IsNaN(v))
        .ToArray();

    /// <summary>Index-th numeric field, else the first one, else a default.</summary>
    public double At(string key, int index, double def)
    {
        var all = Floats(key);
        if (all.Length == 0) return def;
        // An out-of-range index returns the first field, not def. def applies only when no field
        // parses.
        return index >= 0 && index < all.Length ? all[index] : all[0];
    }

    /// <summary>A numeric value relative to a base: `"50%"` → 50% × base, plain number parsed as-is.</summary>
    public double Pct(string key, double @base, double def)
    {
        var v = Raw(key); if (v == null) return def;
        // With base 200, "50%" gives 100. Comma lists are not split here, so "1,2" returns def.
        if (v.EndsWith('%')) return double.TryParse(v[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p / 100.0 * @base : def;
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : def;
    }

    public bool B(string key, bool def)
    {
        var v = Raw(key);
        // Any other present value is false, including "on", "Yes" and "no".
        return v == null ? def : v is "1" or "true" or "True" or "TRUE" or "yes";
    }

    /// <summary>
    /// Unlike Raw, the value is not trimmed, and a whitespace-only value is returned instead of
    /// def.
    /// </summary>
    public string S(string key, string def) => _c?.Raw(key) is { Length: > 0 } v ? v : def;

    /// <summary>A comma/semicolon/space separated list of integers (numbers are rounded).</summary>
    public int[] IntList(string key)
    {
        var v = Raw(key); if (v == null) return Array.Empty<int>();
        // Math.Round rounds halves to even, so 2.5 becomes 2. Tokens with a '%' fail to parse and
        // are dropped.
        return v.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)Math.Round(d) : int.MinValue)
                .Where(v => v != int.MinValue)
                .ToArray();
    }
}
