using RALRAVIK.Contracts;

namespace RALRAVIK.Motion;

/// <summary>
/// The feedrate convention + the number formatting shared by the G-code
/// reader and writer.
/// </summary>
public static class GCodeFormat
{
    /// <summary>
    /// G-code always uses '.' decimals, whatever the machine locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Axis coordinates are emitted with this many
    /// decimals.</summary>
    public const int AxisDecimals = 3;
    /// <summary>Extruded length (E word) keeps 5 decimals (10 nm).</summary>
    public const int EDecimals = 5;

    /// <summary>
    /// Feedrate mode of a profile (`gcode_feedrate_mode`): `linear_first`
    /// (default) = the XYZ chord first, falling back to the B/C rotary
    /// norm and then to |E| when that chord is 0. `all_axes` (also
    /// `allaxes`, `all`) = the XYZ+BC norm.
    /// </summary>
    public static FeedrateMode ModeFrom(ConfigSet s)
    {
        // Case and surrounding spaces are ignored, and any unrecognized value falls back to
        // LinearFirst.
        string text = new Cfg(s).S("gcode_feedrate_mode", "linear_first")
            .Trim().ToLowerInvariant();
        return text == "all_axes" || text == "allaxes" || text == "all"
            ? FeedrateMode.AllAxes : FeedrateMode.LinearFirst;
    }

    /// <summary>Fixed-point text: "0" for anything that rounds to zero
    /// at the given decimals; trailing zeros trimmed.</summary>
    public static string Num(double v, int decimals)
    {
        // AwayFromZero sends exact halves up in magnitude, so 2.5 at 0 decimals gives 3 where the
        // default banker's rounding would give 2.
        double r = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
        // -0.0 also compares equal here, so tiny negatives print as "0" and not "-0.000".
        if (r == 0.0) return "0";
        string text = r.ToString("F" + decimals, Inv);
        // Trimming runs only when a point is present, so with 0 decimals "100" keeps its zeros; at
        // 3 decimals, 1.20049 prints "1.2".
        if (text.Contains('.')) text = text.TrimEnd('0').TrimEnd('.');
        return text == "-0" ? "0" : text;
    }

    public static double Parse(string s)
        => double.Parse(s, System.Globalization.NumberStyles.Float, Inv);

    /// <summary>
    /// Feed length for a move's axis deltas under the profile feedrate
    /// mode: <see cref="FeedrateMode.AllAxes"/> = the XYZ+BC norm, or |E|
    /// when that norm is 0. Otherwise the XYZ chord first, falling back
    /// to the B/C norm, then to |E|.
    /// </summary>
    public static double FeedLength(double dx, double dy, double dz,
                                    double db, double dc, double de,
                                    FeedrateMode mode)
    {
        if (mode == FeedrateMode.AllAxes)
        {
            double norm = Math.Sqrt(dx * dx + dy * dy + dz * dz + db * db + dc * dc);
            // Extrude-only moves such as retracts have no axis length, so |E| keeps their feed
            // nonzero.
            return norm > 0 ? norm : Math.Abs(de);
        }
        double chord = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // For example, dx=3, dy=4 gives 5. Rotary deltas are ignored whenever the XYZ chord is
        // nonzero.
        if (chord > 0) return chord;
        double rotary = Math.Sqrt(db * db + dc * dc);
        return rotary > 0 ? rotary : Math.Abs(de);
    }

    /// <summary>
    /// mm/min from a move's axis deltas (x,y,z,b,c,e) and move time, on
    /// the path-length convention of <paramref name="mode"/>; 0 when the
    /// move time is not positive.
    /// </summary>
    public static double Feed(double dx, double dy, double dz,
                              double db, double dc, double de, double dt,
                              FeedrateMode mode)
    {
        double length = FeedLength(dx, dy, dz, db, dc, de, mode);
        // For example, 5 mm over 0.1 s gives 3000 mm/min. A NaN or negative dt also yields 0.
        return dt > 0 ? length / dt * 60.0 : 0.0;
    }

    /// <summary>Fewer decimals as the feed grows (1 to 4), trailing
    /// zeros trimmed.</summary>
    public static string FeedText(double f)
    {
        // For example, 1234.56 prints "1234.6" and 12.34567 prints "12.346". Anything below 10,
        // negatives included, keeps 4 decimals.
        int decimals = f >= 1000 ? 1 : f >= 100 ? 2 : f >= 10 ? 3 : 4;
        return Num(f, decimals);
    }

    public static string RoleName(PathRole r)
        => r == PathRole.WipeTower ? "Wipe tower" : Names[r];

    // the first declared name of each role: its other spellings are aliases of the same value
    private static readonly Dictionary<PathRole, string> Names = typeof(PathRole).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .GroupBy(f => (PathRole)f.GetValue(null)!).ToDictionary(g => g.Key, g => g.First().Name);

    public static PathRole? ParseRole(string s)
    {
        s = s.Trim();
        // Our writer emits the C# enum name; match it FIRST, before the
        // OrcaSlicer spellings below.
        if (s.Length > 0 && char.IsLetter(s[0])
            && Enum.TryParse(s, true, out PathRole byName)
            && Enum.IsDefined(byName)) return byName;
        // Empty and unrecognized text map to Unknown, so this switch never yields null.
        return s.ToLowerInvariant() switch
        {
            "external perimeter" or "wall-outer" or "outer wall"
                => PathRole.ExternalPerimeter,
            "inner wall" or "wall-inner" or "perimeter"
                => PathRole.Perimeter,
            "overhang perimeter" or "overhang wall"
                => PathRole.OverhangPerimeter,
            "sparse infill" or "internal infill" or "fill"
                => PathRole.InternalInfill,
            "skin" or "solid infill" or "internal solid infill"
                => PathRole.InternalSolidInfill,
            "top solid infill" or "top surface"
                => PathRole.TopSolidInfill,
            "bottom solid infill" or "bottom surface"
                => PathRole.BottomSolidInfill,
            "bridge infill" or "internal bridge" or "bridge"
                => PathRole.InternalBridge,
            "gap infill" or "gap fill"
                => PathRole.GapFill,
            "ironing" => PathRole.Ironing,
            "skirt/brim" or "skirt" => PathRole.Skirt,
            "brim" => PathRole.Brim,
            "support material" or "support" => PathRole.Support,
            "support material interface" or "support-interface"
                or "support interface" => PathRole.SupportInterface,
            "support transition" => PathRole.SupportTransition,
            "wipe" => PathRole.Wipe,
            "wipe tower" or "wipe-tower" or "wipetower" or "prime tower"
                or "prime-tower" => PathRole.WipeTower,
            "travel" => PathRole.Travel,
            _ => PathRole.Unknown,
        };
    }

    /// <summary>Human form: "3h 6m 12s".</summary>
    public static string Duration(double s)
    {
        // The negated test also sends NaN and negatives to "0s".
        if (!(s > 0)) return "0s";
        // Whole seconds are rounded before the split, so 59.6 s prints "1m 0s".
        var t = TimeSpan.FromSeconds(Math.Round(s));
        var parts = new List<string>();
        if (t.Days > 0) parts.Add(t.Days + "d");
        if (t.Hours > 0) parts.Add(t.Hours + "h");
        if (t.Minutes > 0) parts.Add(t.Minutes + "m");
        // Seconds are always printed, so 3600 gives "1h 0s".
        parts.Add(t.Seconds + "s");
        return string.Join(" ", parts);
    }
}

/// <summary>
/// What the G-code reader produces: the shared <see cref="MotionResult"/>,
/// the geometry trace, and the headers read along the way.
/// </summary>
public sealed class GCodeReadResult
{
    public MotionResult Motion { get; } = new();
    public MotionTrace Trace { get; internal set; } = new();
    /// <summary>Setting comments read from the file.</summary>
    public Dictionary<string, string> Settings { get; } = new(StringComparer.Ordinal);
    public double? HeaderTimeS { get; internal set; }
    public double? HeaderFilamentMm { get; internal set; }
    public int Lines { get; internal set; }
    public int LayerCount { get; internal set; }
    public GCodeFlavor Flavor { get; internal set; }
    public bool OurDialect { get; internal set; }
    public double FeedTimeS { get; internal set; }
    public List<string> Warnings { get; } = new();
}
