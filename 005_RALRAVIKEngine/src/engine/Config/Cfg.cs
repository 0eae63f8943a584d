namespace RALRAVIK.Engine.Config;

using System.Globalization;
using RALRAVIK.Contracts;

/// <summary>Typed accessors with safe fallbacks, used everywhere.</summary>
public static class Cfg
{
    /// <summary>Effective raw value for a key INCLUDING the engine's built-in defaults. A missing key is just configs
    /// that never opted in - not a crash.</summary>
    public static string? Raw(ConfigSet c, string key)
    {
        // A key's aliases are honored too: the first alias that resolves wins.
        string? v = Try(c, key) ?? (EngineKeys.Aliases.TryGetValue(key, out var alts)
            ? alts.Select(a => Try(c, a)).FirstOrDefault(x => x is not null) : null);
        // Defaults apply only when neither the key nor any alias resolves. An explicit value for
        // the key itself beats its aliases.
        return v ?? (EngineKeys.Defaults.TryGetValue(key, out var d) ? d : null);
    }

    /// <summary>
    /// Only KeyNotFoundException becomes null; any other exception from ConfigSet.Raw propagates.
    /// </summary>
    private static string? Try(ConfigSet c, string key) { try { return c.Raw(key); } catch (KeyNotFoundException) { return null; } }

    /// <summary>An absolute length that may be given as a literal (mm) or as a PERCENT which is resolved
    /// against a base.</summary>
    public static double Abs(ConfigSet c, string key, double @base, double fallback)
    => Raw(c, key)?.Trim() is { Length: > 0 } s
        ? s.EndsWith('%')
            ? double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p / 100.0 * @base : fallback
            : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback
        : fallback;

    public static double F(ConfigSet c, string key, double fallback)
    {
        var v = Raw(c, key)?.Trim();
        if (string.IsNullOrEmpty(v)) return fallback;
        if (v.EndsWith('%')) v = v[..^1];                       // tolerate stray '%' on numerics
        // Invariant culture, so "0.4" parses the same in every locale and "1,5" yields the
        // fallback.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : fallback;
    }
    /// <summary>
    /// The fallback also passes through F as a double. Math.Round rounds halves to even: 2.5 gives
    /// 2, 3.5 gives 4.
    /// </summary>
    public static int I(ConfigSet c, string key, int fallback) => (int)Math.Round(F(c, key, fallback));
    /// <summary>
    /// Only these exact spellings are recognised; "TRUE" or "Yes" return the fallback.
    /// </summary>
    public static bool B(ConfigSet c, string key, bool fallback) => Raw(c, key)?.Trim() switch
    { "1" or "true" or "True" or "yes" => true, "0" or "false" or "False" or "no" => false, _ => fallback };
    /// <summary>
    /// Unlike the others, S does not trim, and an empty string is returned as is rather than
    /// replaced by the fallback.
    /// </summary>
    public static string S(ConfigSet c, string key, string fallback) => Raw(c, key) ?? fallback;

    /// <summary>Parse a FRACTION from a value that may be written either as a fraction (0.12) or a percent ("12%"), and
    /// return it as a fraction. A bare number > 1 is read as a percent.</summary>
    public static double Fraction(ConfigSet c, string key, double fallback)
    {
        var v = Raw(c, key)?.Trim();
        if (string.IsNullOrEmpty(v)) return fallback;
        var pct = v.EndsWith('%');
        if (!double.TryParse(pct ? v[..^1] : v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return fallback;
        // The cut is inclusive at 1.0: "1" gives 1.0, "1.5" gives 0.015, "0.5%" gives 0.005.
        return !pct && n <= 1.0 ? n : n / 100.0;                // "12%" becomes 0.12; "12" (no %) is 12% too
    }

    /// <summary>A percent value (e.g. "130%" or 130) returned as a FRACTION (1.3). Unlike Fraction, it does not
    /// treat small bare numbers as fractions.</summary>
    public static double Pct(ConfigSet c, string key, double fallbackFraction)
    {
        var v = Raw(c, key)?.Trim();
        if (string.IsNullOrEmpty(v)) return fallbackFraction;
        if (v.EndsWith('%')) v = v[..^1];
        // Bare numbers are always percents: "0.5" gives 0.005 and "130" gives 1.3.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n / 100.0 : fallbackFraction;
    }

    /// <summary>A POSITIVE width: either a percent of the nozzle diameter ("120%") or a literal in mm.
    /// Non-positive or unparsable values return the fallback.</summary>
    public static double Width(ConfigSet c, string key, double nozzle, double fallback)
    {
        var v = Raw(c, key)?.Trim();
        if (string.IsNullOrEmpty(v)) return fallback;
        // With nozzle 0.4, "120%" gives 0.48 mm; "0%" and "-5" return the fallback.
        if (v.EndsWith('%')) return double.TryParse(v[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p > 0 ? p / 100.0 * nozzle : fallback;
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 0 ? w : fallback;
    }
}
