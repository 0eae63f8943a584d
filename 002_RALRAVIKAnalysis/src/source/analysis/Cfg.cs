using System.Globalization;
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// Tolerant typed access to the full project config. Every accessor falls back to the
/// caller's default when a key is missing, empty or unparsable.
///
/// Percentages: Float refuses "N%" spellings; PercentOf and Fraction accept both the
/// "100%"/"15%" spelling and the plain "1"/"0.15" one.
/// </summary>
public static class Cfg
{
    /// <summary>
    /// Whitespace-only values count as missing. Negative and zero values pass through, unlike
    /// PercentOf.
    /// </summary>
    public static double Float(ConfigSet s, string key, double dflt)
    {
        var v = Raw(s, key);
        if (string.IsNullOrWhiteSpace(v)) return dflt;
        v = v.Trim();
        if (v.EndsWith('%')) return dflt; // a percent value is ambiguous for a plain number — refuse to guess /100
        // Invariant-culture parsing accepts "NaN" and "Infinity", so the finite check is what
        // sends those back to the default.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : dflt;
    }

    /// <summary>A LENGTH that may be written as a percentage of <paramref name="base"/>.
    /// Bare number => as-is; "N%" => N/100 * base; non-positive/garbage => dflt. Do NOT use for
    /// ratios (use Fraction) — for a length the percent means "of the base dimension".</summary>
    public static double PercentOf(ConfigSet s, string key, double @base, double dflt)
    {
        var v = Raw(s, key)?.Trim();
        if (string.IsNullOrEmpty(v)) return dflt;
        var pct = v.EndsWith('%');
        // Only one trailing '%' is stripped, so "15%%" fails to parse and yields the default.
        if (pct) v = v[..^1];
        // Zero and negative lengths are rejected, so "0" returns dflt rather than 0.
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n) || n <= 0) return dflt;
        // With base 200, "50%" gives 0.5 * 200 = 100, while a bare "50" gives 50.
        return pct ? n / 100.0 * @base : n;
    }

    /// <summary>A 0..1 RATIO that accepts both "0.15" and "15%". A bare value above 1 is read as a
    /// percentage; percent-spelled input is ALWAYS divided by 100 even when <= 1 (so "0.4%" = 0.004,
    /// not 0.4). The result is clamped to [0,1].</summary>
    public static double Fraction(ConfigSet s, string key, double dflt)
    {
        var v = Raw(s, key)?.Trim();
        if (string.IsNullOrEmpty(v)) return dflt;
        bool pct = v.EndsWith('%');
        if (pct) v = v[..^1];
        // Negative input is not rejected here; the clamp below turns it into 0.
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n)) return dflt;
        if (pct || n > 1) n /= 100.0;         // "15%" -> 0.15 (even 0.4 -> 0.004) ; 15 -> 0.15 (legacy bare percent)
        // A bare "1" stays 1 (the whole), but a bare "1.5" is read as 1.5% = 0.015. "150%" becomes
        // 1.5 and is clamped to 1.
        return Math.Clamp(n, 0.0, 1.0);
    }

    /// <summary>
    /// The result is trimmed, and a whitespace-only value counts as missing.
    /// </summary>
    public static string Str(ConfigSet s, string key, string dflt)
    {
        var v = Raw(s, key);
        return string.IsNullOrWhiteSpace(v) ? dflt : v.Trim();
    }

    /// <summary>Accepts 1/0 and true/false in lower, title or upper case.</summary>
    public static bool Bool(ConfigSet s, string key, bool dflt)
    {
        var v = Raw(s, key)?.Trim();
        if (string.IsNullOrEmpty(v)) return dflt;
        if (v == "1" || v == "true" || v == "True" || v == "TRUE") return true;
        if (v == "0" || v == "false" || v == "False" || v == "FALSE") return false;
        // Any other spelling, such as "yes" or "tRue", is not an error and yields dflt.
        return dflt;
    }

    /// <summary>Unit 3-vector, e.g. "0, 0, 1" -> (0,0,1).</summary>
    public static Vec3? Vector(ConfigSet s, string key)
    {
        var v = Raw(s, key);
        if (string.IsNullOrWhiteSpace(v)) return null;
        // Empty entries are dropped, so "1,,2,3" still reads as three components (1,2,3).
        var parts = v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 3) return null;
        var xyz = new double[3];
        for (int i = 0; i < 3; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]) || !double.IsFinite(xyz[i])) return null;
        var v3 = new Vec3(xyz[0], xyz[1], xyz[2]);
        // A zero-length vector has no direction, so it yields null. Otherwise the length is
        // discarded: "0, 0, 5" gives (0,0,1).
        return v3.Length > 1e-12 ? v3.Normalized() : null;
    }

    // ---- THE KEY MAP ----

    public static class Keys
    {
        // — filament —
        public const string FilamentType = "filament_type";
        public const string FilamentDiameter = "filament_diameter";
        public const string FilamentDensity = "filament_density";
        public const string FilamentCost = "filament_cost";
        public const string FilamentMaxVolumetricSpeed = "filament_max_volumetric_speed";
        public const string FilamentTensileStrength = "filament_tensile_strength";
        public const string FilamentTensileModulus = "filament_tensile_modulus";
        public const string StrengthBeadFactor = "strength_bead_factor";
        public const string StrengthTransverseFactor = "strength_transverse_factor";
        public const string StrengthInterlayerFactor = "strength_interlayer_factor";
        // — process —
        public const string FillDensity = "fill_density";
        public const string FillPattern = "fill_pattern";
        public const string SlowDownLayerTime = "slow_down_layer_time";
        public const string TravelSpeed = "travel_speed";
        public const string PerimeterSpeed = "perimeter_speed";
        public const string ExternalPerimeterSpeed = "external_perimeter_speed";
        public const string OverhangPerimeterSpeed = "overhang_perimeter_speed";
        public const string InfillSpeed = "infill_speed";
        public const string SolidInfillSpeed = "solid_infill_speed";
        public const string TopSolidInfillSpeed = "top_solid_infill_speed";
        public const string BottomSolidInfillSpeed = "bottom_solid_infill_speed";
        public const string BridgeSpeed = "bridge_speed";
        public const string GapFillSpeed = "gap_fill_speed";
        public const string IroningSpeed = "ironing_speed";
        public const string SupportSpeed = "support_speed";
        public const string SupportInterfaceSpeed = "support_interface_speed";
        public const string SkirtBrimSpeed = "skirt_brim_speed";
        public const string FirstLayerSpeed = "first_layer_speed";
        // — printer —
        public const string RetractLength = "retract_length";
        public const string RetractSpeed = "retract_speed";
        public const string DeretractSpeed = "deretract_speed";
        public const string RetractBeforeTravel = "retract_before_travel";
        public const string ZHop = "z_hop";
        public const string NozzleDiameter = "nozzle_diameter";
        // — process: width & analysis knobs —
        public const string LineWidth = "line_width";
        public const string AnalysisMinGap = "analysis_min_gap";
        public const string SlicingMode = "slicing_mode";
        public const string SupportThresholdAngle = "support_threshold_angle";
        public const string MaxTiltAngle = "max_tilt_angle";
        public const string ConicalAngle = "conical_angle";
        public const string ConicalCoreRadius = "conical_core_radius";
        public const string ConicalAxisX = "conical_axis_x";
        public const string ConicalAxisY = "conical_axis_y";
        public const string ConicalDirection = "conical_direction";
        public const string ConicalFlatCore = "conical_flat_core";
        public const string ConicalTransitionHeight = "conical_transition_height";
        public const string CylindricalAxisX = "cylindrical_axis_x";
        public const string CylindricalAxisY = "cylindrical_axis_y";
        public const string CylindricalCoreRadius = "cylindrical_core_radius";
        public const string CylindricalDirection = "cylindrical_direction";
        public const string CurvedAngle = "curved_angle";
        public const string CurvedTransitionHeight = "curved_transition_height";
        public const string Auto5AxisPrefer = "auto_5axis_prefer";
        public const string StrengthLoadDirection = "strength_load_direction";
        // — machine limits —
        public const string MaxSpeedPrefix = "machine_max_speed_";                            // machine_max_speed_<axis>
        public const string MaxAccelerationPrefix = "machine_max_acceleration_";              // machine_max_acceleration_<axis>
        public const string MaxJerkPrefix = "machine_max_jerk_";
        public const string MaxAccelerationExtruding = "machine_max_acceleration_extruding";
        public const string MaxAccelerationTravel = "machine_max_acceleration_travel";
        public const string PivotLength = "machine_pivot_length";
        public const string CAxisX = "machine_c_axis_x";
        public const string CAxisY = "machine_c_axis_y";
        public const string HeadY = "machine_head_y";
        public const string MinPrefix = "machine_min_";                                       // machine_min_<axis>
        public const string MaxPrefix = "machine_max_";                                       // machine_max_<axis>
        public const string XMinByB = "machine_x_min_by_b";                                   // even-length X,B pairs for the X-vs-B envelope
        public const string WorkDiameter = "machine_work_diameter";
        public const string WorkHeight = "machine_work_height";
        public const string HeadBedClearanceHeight = "head_bed_clearance_height";
        public const string OrientWeightOverhang = "orient_weight_overhang";                  // orientation search score weights
        public const string OrientWeightTilted = "orient_weight_tilted";
        public const string OrientWeightContact = "orient_weight_contact";
        public const string OrientWeightStability = "orient_weight_stability";
        public const string OrientWeightHeight = "orient_weight_height";
        public const string OrientWeightStrength = "orient_weight_strength";
        public const string OrientWeightEnvelope = "orient_weight_envelope";
        public const string OrientSubdivisions = "orient_subdivisions";
    }

    /// <summary>
    /// Accepted alternate spellings of canonical keys, consulted ONLY when the canonical key is
    /// absent — canonical always wins.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Aliases =
        new Dictionary<string, string[]>
        {
            // PreferredKey -> accepted spellings, in the order Raw() tries them
            ["slicing_mode"] = new[] { "layer_strategy", "slicing_strategy" },
            ["support_threshold_angle"] = new[] { "support_overhang_angle" },
            ["curved_angle"] = new[] { "curved_max_tilt" },
            ["line_width"] = new[] { "extrusion_width" },
            ["slow_down_layer_time"] = new[] { "slowdown_below_layer_time" },
            ["z_hop"] = new[] { "retract_lift" },
            ["support_speed"] = new[] { "support_material_speed" },
            ["support_interface_speed"] = new[] { "support_material_interface_speed" },
            ["fill_density"] = new[] { "sparse_infill_density", "infill_density" },
            ["fill_pattern"] = new[] { "sparse_infill_pattern" },
            // feedrate spelling of the per-axis speed limits
            ["machine_max_speed_x"] = new[] { "machine_max_feedrate_x" },
            ["machine_max_speed_y"] = new[] { "machine_max_feedrate_y" },
            ["machine_max_speed_z"] = new[] { "machine_max_feedrate_z" },
            ["machine_max_speed_b"] = new[] { "machine_max_feedrate_b" },
            ["machine_max_speed_c"] = new[] { "machine_max_feedrate_c" },
        };

    /// <summary>
    /// Lookup order is the canonical key first, then each alias in listed order; the first non-null
    /// value wins. A null ConfigSet makes every accessor return its default.
    /// </summary>
    private static string? Raw(ConfigSet s, string key)
    {
        if (s is null) return null;
        try
        {
            // An empty but present canonical value still wins here, so its aliases are never
            // consulted and the accessor falls back to its default.
            if (s.Raw(key) is { } v) return v;
            if (Aliases.TryGetValue(key, out var spellings))
                foreach (var spelling in spellings)
                    if (s.Raw(spelling) is { } a) return a;
            return null;
        }
        catch { return null; }  // a failing lookup falls back to the default
    }

    /// <summary>The configured machine, overlaid on the default MachineModel: speed and
    /// acceleration limits for every axis, travel ranges for X/Y/Z/B, pivot and head geometry,
    /// work volume, and the B-dependent X range from the machine_x_min_by_b pairs.</summary>
    public static MachineModel Machine(ConfigSet s)
    {
        // Speed and acceleration go through Float, so a "%" value keeps the default. The composed
        // key, e.g. "machine_max_speed_x", also matches the feedrate aliases. With travel false,
        // Min/Max stay at the default model's values.
        AxisLimit Ax(string a, AxisLimit g, bool travel) => g with
        {
            VMax = Float(s, Keys.MaxSpeedPrefix + a, g.VMax),
            AMax = Float(s, Keys.MaxAccelerationPrefix + a, g.AMax),
            Min = travel ? Float(s, Keys.MinPrefix + a, g.Min) : g.Min,
            Max = travel ? Float(s, Keys.MaxPrefix + a, g.Max) : g.Max
        };
        // Every limit not set in the config keeps the value of a default-constructed MachineModel.
        var g0 = new MachineModel();
        var m = new MachineModel
        {
            X = Ax("x", g0.X, true),
            Y = Ax("y", g0.Y, true),
            Z = Ax("z", g0.Z, true),
            B = Ax("b", g0.B, true),
            C = Ax("c", g0.C, false), // C has no travel range
            PivotL = Float(s, Keys.PivotLength, g0.PivotL),
            CX = Float(s, Keys.CAxisX, g0.CX),
            CY0 = Float(s, Keys.CAxisY, g0.CY0),
            HY = Float(s, Keys.HeadY, g0.HY),
            WorkDiameter = Float(s, Keys.WorkDiameter, g0.WorkDiameter),
            WorkHeight = Float(s, Keys.WorkHeight, g0.WorkHeight)
        };
        var byB = Str(s, "machine_x_min_by_b", "");
        if (byB.Length > 0)
        {
            // An unparsable token becomes NaN, so the finite check below rejects the whole list
            // instead of shifting the pairing.
            var vals = byB.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
            // At least two (X,B) pairs and an even count are required, e.g. "0,-10,30,-5" gives
            // (0,-10) and (30,-5). Otherwise the default table is kept untouched.
            if (vals.Length >= 4 && vals.Length % 2 == 0 && vals.All(double.IsFinite))
            {
                // A valid list replaces the default pairs instead of appending to them.
                m.XMinByB.Clear();
                for (int i = 0; i < vals.Length; i += 2) m.XMinByB.Add((vals[i], vals[i + 1]));
            }
        }
        return m;
    }
}
