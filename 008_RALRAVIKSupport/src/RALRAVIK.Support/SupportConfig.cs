/*
 * Reads support, skirt/brim, raft, multi-material and ironing settings out of a ConfigSet into one
 * mutable object with public fields. From pulls each key through a small set of tolerant readers
 * (Raw, F, P, I, B, Str, Pct), which fall back to the supplied default when a key is missing,
 * empty, throws or does not parse. Several reads take earlier results as their default or limit,
 * so the order of statements in From matters. The computed properties derive pitches, angles and
 * raft heights from whatever the fields hold when they are read.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

public sealed class SupportConfig
{
    /// <summary>
    /// Raw per-tool solubility list as read by Str, so it is already trimmed and lower-cased. The
    /// default "0" makes every tool non-soluble.
    /// </summary>
    string _soluble = "0";
    /// <summary>
    /// The list is split on commas or semicolons. A single entry applies to every tool; otherwise
    /// the tool indexes the list, and an out-of-range tool counts as "0". Example: "0,1" gives tool
    /// 1 → true, tool 5 → false. Only "1" and "true" spellings count as soluble.
    /// </summary>
    public bool IsSoluble(int tool)
    {
        var p = _soluble.Split(new[] { ',', ';' }).Select(x => x.Trim()).ToArray();
        var v = p.Length == 1 ? p[0] : tool >= 0 && tool < p.Length ? p[tool] : "0";
        return v == "1" || v == "true" || v == "True";
    }

    public double LayerHeight;
    public double FirstLayerHeight, LineWidth, NozzleDiameter;
    public bool   Enable, Auto, ResidualOnly, RemoveSmallOverhang;
    public int    EnforceLayers;
    public SupportKind Kind;
    public NormalStyle Style;
    public double ThresholdDeg;
    public double OverhangThresholdDeg;
    public bool   BuildPlateOnly, CriticalOnly;
    public bool   DontSupportBridges;
    public double MaxBridgeLength;
    public double TopZ, BottomZ, XY, Expansion;
    public double ClosingRadius;
    public int    InterfaceTop, InterfaceBottom;
    public FillPattern InterfacePattern;
    public FillPattern BasePattern;
    public double InterfaceSpacing;
    public double BottomInterfaceSpacing;
    public bool   InterfaceLoops;
    public double BaseSpacing;
    public double AngleDeg;
    public bool   Transition;
    public bool   IndependentLayerHeight;
    public double SupportLayerHeight;
    public double Flow;
    public double InterfaceFlow;
    public int    WallCount;
    public double SupportLineWidth;

    /// <summary>Centre-to-centre pitch of interface lines, never closer than
    /// one support line width.</summary>
    public double InterfacePitch => Math.Max(SupportLineWidth, InterfaceSpacing + SupportLineWidth);
    /// <summary>
    /// Same rule as InterfacePitch for the bottom interface. Example: spacing 0.5 with width 0.45
    /// gives 0.95; a spacing of −1 would give −0.55, so the result is raised to 0.45.
    /// </summary>
    public double BottomInterfacePitch => Math.Max(SupportLineWidth, BottomInterfaceSpacing + SupportLineWidth);

    /// <summary>Base spacing is the clear gap; the pitch adds one line width.</summary>
    public double BasePitch => BaseSpacing + SupportLineWidth;
    // ---- speed -----------------------------------------------------------
    public double Speed, InterfaceSpeed, FirstLayerSpeed;

    // ---- tree support (organic) -----------------------------------------
    public double TreeBranchDistance, TreeTipDiameter,
                  TreeBranchDiameter, TreeDiameterAngleDeg,
                  TreeBranchAngleDeg, TreePreferredAngleDeg,
                  TreeTopRate;
    public int    TreeWallCount;
    public bool   TreeAutoBrim;
    public double TreeBrimWidth;

    // ---- skirt / brim ----------------------------------------------------
    public int      SkirtLoops, SkirtHeight;
    public double   SkirtDistance, MinSkirtLength;
    public DraftShield DraftShield;
    public bool     SkirtPerObject, AutoBrim;
    public BrimType Brim;
    public double   BrimWidth, BrimGap;
    public double   BrimEarsMaxAngle, BrimEarsDetectionLength;

    // ---- raft ------------------------------------------------------------
    public int    RaftLayers;
    public double RaftExpansion;
    public double RaftFirstLayerDensity;
    public double RaftFirstLayerExpansion;
    public double RaftContactDistance;

    // ---- multi-material / ironing ---------------------------------------
    public int    SupportFilament, InterfaceFilament;
    public bool   Ironing;
    public double IroningFlow, IroningSpacing, IroningSpeed;
    public FillPattern IroningPattern;

    public bool   TreeAdaptive;
    public bool   TreeSmooth;
    public double MaxLayerHeight;
    public double LightningPruneDeg;

    /// <summary>Index of the object this config applies to; -1 when unset.</summary>
    public int    ObjectIndex;

    // ---- derived ---------------------------------------------------------
    public double StackLayerHeight => IndependentLayerHeight && SupportLayerHeight > 0
        ? SupportLayerHeight : LayerHeight;

    public double EffectiveThresholdDeg =>
        ThresholdDeg >= 0 ? ThresholdDeg
                          : Math.Atan2(LayerHeight, 0.5 * LineWidth) * 180 / Math.PI;

    /// <summary>
    /// From leaves InterfaceBottom unclamped, so a negative value follows the top count while 0
    /// means no bottom interface.
    /// </summary>
    public int EffectiveInterfaceBottom => InterfaceBottom >= 0 ? InterfaceBottom : InterfaceTop;

    /// <summary>Height of the raft top: the first layer, then normal layers.</summary>
    public double RaftTopZ => RaftLayers > 0
        ? FirstLayerHeight + (RaftLayers - 1) * LayerHeight : 0;
    /// <summary>
    /// Bed level for the object is the raft top plus the contact gap. Example: 3 raft layers, first
    /// 0.25, layer 0.2 gives RaftTopZ 0.65; with a 0.1 contact distance BedZ is 0.75. With no raft
    /// both are 0.
    /// </summary>
    public double BedZ => RaftLayers > 0 ? RaftTopZ + RaftContactDistance : 0;

    /// <summary>
    /// Expects lower-case names, as Str supplies. Aliases collapse: "zigzag" becomes Rectilinear
    /// and "hollow" becomes Lightning. Any other name, including "auto" and "default", returns the
    /// caller's fallback.
    /// </summary>
    static FillPattern Pattern(string v, FillPattern auto) => v switch
    {
        "rectilinear_interlaced" or "interlaced" => FillPattern.RectilinearInterlaced,
        "rectilinear" => FillPattern.Rectilinear,
        "grid" or "rectilinear-grid" or "rectilinear_grid" => FillPattern.Grid,
        "honeycomb" => FillPattern.Honeycomb,
        "zigzag" => FillPattern.Rectilinear,
        "gyroid" => FillPattern.Gyroid,
        "hollow" => FillPattern.Lightning,
        "concentric" => FillPattern.Concentric,
        "lightning" => FillPattern.Lightning,
        _ => auto,
    };

    static string? Raw(ConfigSet c, string key)
    {
        // Any exception from the lookup becomes null, which every reader below treats as "use the
        // default".
        try { return c.Raw(key); } catch { return null; }
    }

    /// <summary>Plain number. A trailing percent sign is dropped and the
    /// number is taken as it stands.</summary>
    internal static double F(ConfigSet c, string key, double def)
    {
        // The '%' is stripped but not applied, so "35%" reads as 35. Parsing uses the invariant
        // culture, so "0,2" fails and yields the default.
        string? s = Raw(c, key)?.Trim();
        if (string.IsNullOrEmpty(s)) return def;
        bool rel = s.EndsWith('%');
        if (rel) s = s[..^1];
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : def;
    }

    /// <summary>Percentage-aware: "35%" ⇒ 35 % of <paramref name="base"/>,
    /// a bare number is taken as a literal value (already in mm).</summary>
    internal static double P(ConfigSet c, string key, double @base, double def)
    {
        string? s = Raw(c, key)?.Trim();
        if (string.IsNullOrEmpty(s)) return def;
        bool rel = s.EndsWith('%');
        if (rel) s = s[..^1];
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v)) return def;
        // Example: "35%" against a base of 0.4 gives 0.14, while "0.5" stays 0.5.
        return rel ? v / 100.0 * @base : v;
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so "2.5" becomes 2 and "3.5" becomes 4.
    /// </summary>
    internal static int    I(ConfigSet c, string k, int def)    => (int)Math.Round(F(c, k, def));
    internal static bool   B(ConfigSet c, string k, bool def)
    {
        string? v = Raw(c, k)?.Trim();
        // Any non-empty value outside the listed spellings, such as "on" or "false", reads as
        // false.
        return string.IsNullOrEmpty(v) ? def : (v == "1" || v == "true" || v == "True" || v == "TRUE" || v == "yes");
    }
    internal static string? Str(ConfigSet c, string k, string def)
    {
        string? v = Raw(c, k)?.Trim();
        // Lower-casing here lets every comparison in From use lower-case literals.
        return string.IsNullOrEmpty(v) ? def : v.ToLowerInvariant();
    }
    internal static double Pct(ConfigSet c, string key, double def)
    {
        string? s = Raw(c, key)?.Trim();
        if (string.IsNullOrEmpty(s)) return def;
        bool pct = s.EndsWith('%');
        if (pct) s = s[..^1];
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v))
            return def;
        // Returns a fraction. A value with '%' or above 1 is divided by 100: "90%" and "90" both
        // give 0.9, "0.9" stays 0.9, but "1.5" becomes 0.015.
        return pct || v > 1.0 ? v / 100.0 : v;
    }

    /// <summary>Reads the support, skirt/brim, raft and ironing options
    /// from a config set.</summary>
    public static SupportConfig From(ConfigSet c)
    {
        var s = new SupportConfig();
        s.NozzleDiameter = F(c, "nozzle_diameter", 0.4);
        s.LayerHeight  = F(c, "layer_height", 0.2);
        // A percentage first-layer height is taken of the layer height just read; line widths
        // below are taken of the nozzle diameter.
        s.FirstLayerHeight = P(c, "first_layer_height", s.LayerHeight, 0.25);
        s.LineWidth    = P(c, "line_width", s.NozzleDiameter, 0.45);
        s.SupportLineWidth = P(c, "support_line_width", s.NozzleDiameter, 0);
        // A missing or non-positive support line width inherits LineWidth. Later tree minimums
        // depend on this.
        if (s.SupportLineWidth <= 0) s.SupportLineWidth = s.LineWidth;
        s.Enable       = B(c, "enable_support", false);

        string st = Str(c, "support_type", "tree")!;
        // Kind is first chosen from the support_type prefix; the style read next can override it.
        s.Kind = st.StartsWith("tree") || st.StartsWith("organic") ? SupportKind.Tree : SupportKind.Normal;

        // Any type but a "manual" one is automatic.
        s.Auto = !st.Contains("manual");

        string style = Str(c, "support_style", "default")!;
        // Tree-family styles force Tree, and grid/snug force Normal. Other styles, including
        // "default", keep the kind from support_type. Style itself is Snug only for "snug"; every
        // other value gives Grid.
        bool tree = style is "organic" or "tree_organic" or "tree_hybrid" or "tree_slim" or "tree_strong";
        if (tree) s.Kind = SupportKind.Tree;
        if (style is "grid" or "snug") s.Kind = SupportKind.Normal;
        s.Style = style == "snug" ? NormalStyle.Snug : NormalStyle.Grid;
        s.ResidualOnly = B(c, "support_residual_only", true);
        s.RemoveSmallOverhang = B(c, "support_remove_small_overhang", true);
        s.EnforceLayers = Math.Max(0, I(c, "support_enforce_layers", 0));

        // The threshold angles are measured from vertical; 0 leaves the
        // support threshold unset so EffectiveThresholdDeg falls back to the
        // layer-height/line-width formula.
        double ta = F(c, "support_threshold_angle", 50);
        double oa = F(c, "overhang_threshold_angle", 45);
        // Angles are converted from the vertical measure into ThresholdDeg. Example: 50 gives 40;
        // 120 is capped to give 0; 0 or a negative value gives −1 (unset). The overhang angle is
        // clamped, so −10 gives 90.
        s.ThresholdDeg = ta <= 0 ? -1 : 90 - Math.Min(90, ta);
        s.OverhangThresholdDeg = 90 - Math.Clamp(oa, 0, 90);
        s.BuildPlateOnly = B(c, "support_on_build_plate_only", false);
        s.CriticalOnly = B(c, "support_critical_regions_only", false);
        s.DontSupportBridges = B(c, "dont_support_bridges", true);
        s.MaxBridgeLength = F(c, "max_bridge_length", 10);
        s.TopZ         = F(c, "support_top_z_distance", 0.2);
        // The default bottom distance is the TopZ already read, so this read must stay after TopZ.
        s.BottomZ      = F(c, "support_bottom_z_distance", s.TopZ);
        s.XY           = F(c, "support_object_xy_distance", 0.35);
        s.Expansion    = F(c, "support_expansion", 0);  // XY growth
        s.ClosingRadius = F(c, "support_closing_radius", 2);
        s.WallCount    = Math.Max(0, I(c, "support_wall_count", 0));
        s.InterfaceTop = Math.Max(0, I(c, "support_interface_top_layers", 3));
        // This read is left unclamped so a negative value can reach EffectiveInterfaceBottom.
        s.InterfaceBottom = I(c, "support_interface_bottom_layers", 0);
        s.InterfaceSpacing = F(c, "support_interface_spacing", 0.5);
        // Bottom spacing defaults to the top spacing read just above.
        s.BottomInterfaceSpacing = F(c, "support_bottom_interface_spacing", s.InterfaceSpacing);
        s.InterfaceLoops = B(c, "support_interface_loop_pattern", false);
        s.BaseSpacing  = F(c, "support_base_pattern_spacing", 2.5);
        s.AngleDeg     = F(c, "support_angle", 0);
        s.Transition   = B(c, "support_transition_layer", true);
        s.InterfacePattern = Pattern(Str(c, "support_interface_pattern", "auto")!, FillPattern.Rectilinear);
        // The fallback base pattern depends on Kind, so it must come after both type and style are
        // resolved: Lightning for tree, Rectilinear otherwise.
        s.BasePattern  = Pattern(Str(c, "support_base_pattern", "default")!,
            s.Kind == SupportKind.Tree ? FillPattern.Lightning : FillPattern.Rectilinear);
        s.IndependentLayerHeight = B(c, "independent_support_layer_height", false);
        s.SupportLayerHeight = F(c, "support_layer_height", 0);  // 0 = follow the model stack
        s.Flow         = F(c, "support_flow_ratio", 1);
        s.InterfaceFlow = F(c, "support_interface_flow_ratio", 1);
        s.Speed        = F(c, "support_speed", 60);
        s.InterfaceSpeed = F(c, "support_interface_speed", 40);
        s.FirstLayerSpeed = F(c, "first_layer_speed", 25);
        s.TreeBranchDistance = Math.Max(0.5, F(c, "tree_support_branch_distance", 5));
        // These limits chain. The tip is at least one support line wide, the branch at least the
        // tip, and the preferred angle at most the clamped branch angle. Reordering these reads
        // would change the results.
        s.TreeTipDiameter = Math.Max(s.SupportLineWidth, F(c, "tree_support_tip_diameter", 0.8));
        s.TreeBranchDiameter = Math.Max(s.TreeTipDiameter, F(c, "tree_support_branch_diameter", 5));
        s.TreeDiameterAngleDeg = Math.Clamp(F(c, "tree_support_branch_diameter_angle", 5), 0, 15);
        s.TreeBranchAngleDeg = Math.Clamp(F(c, "tree_support_branch_angle", 45), 0, 75);
        s.TreePreferredAngleDeg = Math.Clamp(F(c, "tree_support_preferred_branch_angle", 25), 0, s.TreeBranchAngleDeg);
        s.TreeTopRate = Math.Clamp(F(c, "tree_support_top_rate", 30), 1, 100);
        s.TreeWallCount = Math.Max(0, I(c, "tree_support_wall_count", 1));
        s.TreeAutoBrim = B(c, "tree_support_auto_brim", true);
        s.TreeBrimWidth = F(c, "tree_support_brim_width", 3);

        // skirt / brim
        s.SkirtLoops    = Math.Max(0, I(c, "skirt_loops", 1));
        s.SkirtDistance = F(c, "skirt_distance", 3);
        s.SkirtHeight   = Math.Max(1, I(c, "skirt_height", 1));
        // Reads skirt_min_length, then min_skirt_length, then 0.
        s.MinSkirtLength = F(c, "skirt_min_length", F(c, "min_skirt_length", 0));
        s.SkirtPerObject = Str(c, "skirt_type", "combined") == "per_object";
        s.DraftShield = Str(c, "draft_shield", "disabled") switch
        {
            "enabled" or "1" or "true" => DraftShield.Enabled,
            "limited" => DraftShield.Limited,
            _ => DraftShield.Disabled,
        };
        string bt = Str(c, "brim_type", "auto_brim")!;
        s.AutoBrim      = bt == "auto_brim";
        // Any unrecognised type, "auto_brim" included, draws an outer brim; AutoBrim separately
        // records the auto choice.
        s.Brim          = bt switch
        {
            "no_brim" or "none"  => BrimType.None,
            "inner_only"         => BrimType.Inner,
            "outer_and_inner"    => BrimType.OuterAndInner,
            "brim_ears" or "ears"=> BrimType.Ears,
            _ => BrimType.Outer,
        };
        s.BrimWidth     = F(c, "brim_width", 5);
        // Reads brim_object_gap, then brim_separation, then 0.1.
        s.BrimGap       = F(c, "brim_object_gap", F(c, "brim_separation", 0.1));
        s.BrimEarsMaxAngle = F(c, "brim_ears_max_angle", 125);
        s.BrimEarsDetectionLength = F(c, "brim_ears_detection_length", 1);

        // raft
        s.RaftLayers    = Math.Max(0, I(c, "raft_layers", 0));
        s.RaftExpansion = F(c, "raft_expansion", 1.5);
        // Pct first normalises to a fraction, then the result is held in the 0.05 to 1 range.
        s.RaftFirstLayerDensity = Math.Clamp(Pct(c, "raft_first_layer_density", .9), 0.05, 1);
        s.RaftFirstLayerExpansion =
            F(c, "raft_first_layer_expansion", 2);
        s.RaftContactDistance = F(c, "raft_contact_distance", 0.1);

        // multi-material / ironing
        s.SupportFilament  = Math.Max(0, I(c, "support_extruder", 0));
        // An extruder number of 0, which is also what a missing key gives, falls through to the
        // filament key. The interface read below works the same way.
        if (s.SupportFilament == 0)
            s.SupportFilament = Math.Max(0, I(c, "support_filament", 0));
        s.InterfaceFilament= Math.Max(0, I(c, "support_interface_extruder", 0));
        if (s.InterfaceFilament == 0)
            s.InterfaceFilament = Math.Max(0, I(c, "support_interface_filament", 0));
        s._soluble = Str(c, "filament_soluble", "0")!;
        s.Ironing         = B(c, "support_ironing", false);
        // Flow is a fraction, clamped to 0 to 1 after Pct normalising: "10%", "10" and "0.1" all
        // give 0.1.
        s.IroningFlow     = Math.Clamp(Pct(c, "support_ironing_flow", .1), 0, 1);
        s.IroningSpacing  = Math.Max(.02, F(c, "support_ironing_spacing", .15));
        s.IroningSpeed    = F(c, "ironing_speed", 20);
        s.IroningPattern  = Str(c, "support_ironing_pattern", "rectilinear") == "concentric"
                            ? FillPattern.Concentric : FillPattern.Rectilinear;

        s.TreeAdaptive   = B(c, "tree_support_adaptive_layer_height", true);
        // The default scales with the nozzle: a 0.4 nozzle gives 0.3.
        s.MaxLayerHeight = F(c, "max_layer_height", 0.75 * s.NozzleDiameter);
        s.LightningPruneDeg = Math.Clamp(F(c, "lightning_prune_angle", 40), 0, 80);
        // Smoothing is on only for the default and organic styles, so the tree_hybrid, tree_slim
        // and tree_strong styles leave it off.
        s.TreeSmooth     = style is "default" or "organic" or "tree_organic";
        // −1 remains when no object_index is given.
        s.ObjectIndex    = I(c, "object_index", -1);
        return s;
    }
}
