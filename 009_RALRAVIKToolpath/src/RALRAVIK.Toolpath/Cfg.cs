using System.Globalization;
using System.Text;
using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath;

/// <summary>
/// Option leniency lives here and nowhere else.  Every concrete value is read through a declared
/// <see cref="ToolpathKey"/>, so a value that cannot be matched to a declared key (or its alias, or its
/// default) can only mean the key's own default - never some other path's magic string.  Enum spellings
/// normalise case/underscore/hyphen/space/slash.
/// </summary>
internal sealed class Cfg
{
    private readonly ConfigSet _c;
    public Cfg(ConfigSet c) => _c = c;

    /// <summary>
    /// THE ONLY toolpath read site.  Every concrete value comes from here: the host's raw value,
    /// else the value under one of the key's declared aliases, else its declared default.
    /// </summary>
    public string Raw(string key)
    {
        // An undeclared key throws instead of returning an empty string, so every read must first
        // be listed in ToolpathKeys.All.
        ToolpathKey k = ToolpathKeys.Find(key)
            ?? throw new InvalidOperationException($"toolpath key '{key}' is not in {nameof(ToolpathKeys)}.{nameof(ToolpathKeys.All)} (document it first)");
        // The first non-null value wins, in this order: exact key, then aliases in declared order,
        // then the default. An empty string from the host counts as set.
        string? v = _c.Raw(key);
        if (v is not null) return v;                                 // the host's own spelling
        foreach (string a in k.Aliases)                              // the key's declared spellings
        {
            string? av = _c.Raw(a);
            if (av is not null) return av;
        }
        return k.Default;                                           // the key's declared default
    }

    /// <summary>First number in <paramref name="s"/>, or <paramref name="fallback"/>.</summary>
    private static double Num(string s, double fallback)
    {
        s = s.Trim();
        int comma = s.IndexOf(',');
        // Only the text before the first comma is parsed, so "0.45, 0.25" gives 0.45.
        if (comma >= 0) s = s[..comma].Trim();                       // "0.45, 0.25" - the first head
        // One trailing '%' is dropped, so "40%" parses as 40. Any scaling is left to the caller.
        if (s.EndsWith('%')) s = s[..^1];
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : fallback;
    }
    /// <summary>First number in <paramref name="s"/>, else 0.</summary>
    private static double Num(string s) => Num(s, 0);

    /// <summary>
    /// An unparseable raw value falls back to the declared default, parsed the same way. If that
    /// also fails, the result is 0.
    /// </summary>
    public double F(string key) { return Num(Raw(key), Num(ToolpathKeys.Find(key)!.Default)); }

    /// <summary>
    /// Math.Round rounds midpoints to even by default, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int I(string key) => (int)Math.Round(F(key));

    /// <summary>
    /// Every other spelling is false, including "Yes", "on" and "YES".
    /// </summary>
    public bool B(string key) { string r = Raw(key).Trim(); return r is "1" or "true" or "True" or "TRUE" or "yes"; }

    /// <summary>A plain number, or a percentage of <paramref name="baseValue"/>.</summary>
    public double Abs(string key, double baseValue)
    {
        string r = Raw(key).Trim();
        // With "50%" and a base of 0.4 this gives 0.2. An unparseable percentage gives 0, not the
        // declared default.
        if (r.EndsWith('%')) return Num(r) / 100.0 * baseValue;
        return Num(r, Num(ToolpathKeys.Find(key)!.Default));
    }

    /// <summary>A percent key -> fraction (declared default when the host's raw value does not parse).</summary>
    public double Frac(string key) => F(key) / 100.0;

    /// <summary>The raw value in normalised enum spelling.</summary>
    public string E(string key) => Norm(Raw(key));

    /// <summary>Parse a numeric list; empty when the raw value is empty.</summary>
    public double[] List(string key)
    {
        string r = Raw(key).Trim();
        if (r.Length == 0) return Array.Empty<double>();
        var o = new List<double>();
        // A token that fails to parse is silently dropped, and a trailing degree sign is allowed:
        // "0, 45°; 90" gives [0, 45, 90].
        foreach (string p in r.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(p.Trim().TrimEnd('°'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) o.Add(d);
        return o.ToArray();
    }

    /// <summary>Lower-case and strip separators: "Mixed_Loops" &equiv; "mixedloops" &equiv; "mixed-loops".</summary>
    public static string Norm(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s.Trim().ToLowerInvariant()) if (c is not ('_' or '-' or ' ' or '/')) sb.Append(c);
        return sb.ToString();
    }
}
