/*
 * Reads typed values from a ConfigSet and falls back to the caller's default whenever a key is
 * blank, unreadable or malformed. Every reader goes through Raw, parses with the invariant culture
 * and rejects NaN and infinities.
 */
using System.Globalization;
using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing;

/// <summary>ConfigSet readers tolerant of missing keys and of malformed values.</summary>
internal static class Cfg
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string? Raw(ConfigSet c, string key)
    {
        // Any exception from the lookup becomes null, so a missing key and a failing one both lead
        // the callers to their default.
        try { return c.Raw(key); } catch (Exception) { return null; }
    }

    public static double F(ConfigSet c, string key, double def)
    {
        var s = Raw(c, key);
        if (string.IsNullOrWhiteSpace(s)) return def;
        s = s.Trim();
        // The percent sign is only dropped, not applied: "50%" reads as 50 here, unlike in
        // Percent.
        if (s.EndsWith('%')) s = s[..^1];
        return double.TryParse(s, NumberStyles.Float, Inv, out var v) && double.IsFinite(v) ? v : def;
    }

    /// <summary>A value relative to a base: "50%" is 50% of base; a plain number is taken as it is.</summary>
    public static double Percent(ConfigSet c, string key, double @base, double def)
    {
        var s = Raw(c, key);
        if (string.IsNullOrWhiteSpace(s)) return def;
        s = s.Trim();
        bool pct = s.EndsWith('%');
        if (pct) s = s[..^1];
        if (!double.TryParse(s, NumberStyles.Float, Inv, out var v) || !double.IsFinite(v)) return def;
        // With base 8, "50%" gives 50 / 100 * 8 = 4, while "3" gives 3 whatever the base.
        return pct ? v / 100.0 * @base : v;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so "2.5" gives 2 and "3.5" gives 4.
    /// </summary>
    public static int I(ConfigSet c, string key, int def) => (int)Math.Round(F(c, key, def));

    public static bool B(ConfigSet c, string key, bool def)
    {
        var s = Raw(c, key);
        if (string.IsNullOrWhiteSpace(s)) return def;
        // A word outside both sets, such as "maybe", yields def rather than false.
        return s.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            "0" or "false" or "no" or "off" => false,
            _ => def,
        };
    }

    public static string Str(ConfigSet c, string key, string def)
    {
        var s = Raw(c, key);
        // The value is returned untrimmed.
        return string.IsNullOrWhiteSpace(s) ? def : s;
    }

    /// <summary>Comma/semicolon/space separated list of doubles, in order (e.g. seam_position_candidates).</summary>
    public static double[] List(ConfigSet c, string key)
    {
        var s = Raw(c, key);
        if (string.IsNullOrWhiteSpace(s)) return [];
        var list = new List<double>();
        // Tokens that fail to parse are skipped, so "1, x, 3" yields [1, 3].
        foreach (var tok in s.Split([',', ';', ' ', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(tok, NumberStyles.Float, Inv, out var v) && double.IsFinite(v)) list.Add(v);
        return list.ToArray();
    }

    public static double FirstOfList(ConfigSet c, string key, double def)
    {
        var l = List(c, key);
        // Only a positive first entry counts: "0, 5" yields def, not 5.
        return l.Length > 0 && l[0] > 0 ? l[0] : def;
    }
}
