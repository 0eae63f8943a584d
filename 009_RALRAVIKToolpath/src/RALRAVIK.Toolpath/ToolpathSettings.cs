/*
 * Reads a configuration once into typed, read-only values. Each property initializer calls one of
 * the static readers below: widths fall back to the shared line width when their own key yields
 * nothing, one key that may hold a percent or an absolute value is split into two properties, and
 * enum keys go through Pick, which maps spellings and appends a warning to the list the
 * constructor received. Initializers run in declaration order, so warnings appear in property
 * order. WidthFor and SpeedFor then turn a path role, and a layer for speeds, into the width or
 * speed the emitter uses.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath;

/// <summary>The typed toolpath settings: every value read once through <see cref="Cfg"/> from the
/// <see cref="ToolpathKeys"/> catalogue. Percent keys become fractions, line widths resolve against the
/// nozzle, enum spellings that match no value fall back to the key's default with a warning.</summary>
internal sealed class ToolpathSettings(Cfg c, List<string> warn)
{
    /// <summary>
    /// Builds a new Cfg and a new warning list on every call; ObjectJob.For keeps one instance per
    /// override set, so a region's settings are read only once.
    /// </summary>
    public static ToolpathSettings From(ConfigSet c) => new(new Cfg(c), new List<string>());

    /// <summary>Centre-to-centre spacing of adjacent beads of a width and height (rectangle with round ends).</summary>
    public static double FlowSpacing(double width, double height) => height > 0 ? width - height * (1 - Math.PI / 4) : width;

    private static double Noz(Cfg c) => c.F("nozzle_diameter");
    /// <summary>
    /// A width key that resolves to zero or less falls back to line_width, resolved against the
    /// same nozzle diameter. For example, infill_line_width at 0 makes InfillWidth equal LineWidth.
    /// </summary>
    private static double Wd(Cfg c, string key) { double w = c.Abs(key, Noz(c)); return w > 0 ? w : c.Abs("line_width", Noz(c)); }
    /// <summary>
    /// Pct and NoPct split one key into a pair, chosen by whether the trimmed raw text ends in '%'.
    /// Only one of the two can be nonzero: Pct is F's value divided by 100 for percent text, and
    /// NoPct is F's value otherwise.
    /// </summary>
    private static double Pct(Cfg c, string key) => c.Raw(key).Trim().EndsWith('%') ? c.F(key) / 100 : 0;
    private static double NoPct(Cfg c, string key) => c.Raw(key).Trim().EndsWith('%') ? 0 : c.F(key);
    /// <summary>
    /// Maps a key's value to an enum by exact name match against the pairs in order. The key must
    /// be in the ToolpathKeys catalogue, since its default is read on a miss.
    /// </summary>
    private static T Pick<T>(Cfg c, List<string> warn, string key, params (string Name, T Value)[] map)
    {
        string v = c.E(key);
        foreach (var (n, val) in map) if (n == v) return val;
        // The catalogue default is normalized with Cfg.Norm so it compares in the same form as the
        // names in the map.
        string d = Cfg.Norm(ToolpathKeys.Find(key)!.Default);
        // The warning quotes the raw text and the un-normalized default, so the user sees their
        // own spelling.
        warn.Add($"{key}: unknown value '{c.Raw(key)}'; using '{ToolpathKeys.Find(key)!.Default}'");
        foreach (var (n, val) in map) if (n == d) return val;
        // Reached only when the default also matches no name; the first pair in the map is
        // returned.
        return map[0].Value;
    }
    /// <summary>
    /// Drops every "wall" from wall_infill_order so the remainder is "infill" plus a wall order, or
    /// only one of them. Order and InfillFirst both read this key first and fall back to
    /// wall_sequence and infill_first when it is empty.
    /// </summary>
    private static string InfillOrder(Cfg c) => c.E("wall_infill_order").Replace("wall", "");

    /// <summary>
    /// The same list instance as the constructor's warn, so warnings that initializers further down
    /// append still show up here.
    /// </summary>
    public List<string> Warnings { get; } = warn;

    // Machine, precision, line widths
    public double Nozzle { get; } = Noz(c);
    public double Resolution { get; } = c.F("resolution");
    /// <summary>
    /// Unlike the per-role widths, this one has no fallback. WidthFor returns it for roles that
    /// have no width of their own.
    /// </summary>
    public double LineWidth { get; } = c.Abs("line_width", Noz(c));
    /// <summary>
    /// Zero or less means unset: WidthFor applies this width only when it is positive.
    /// </summary>
    public double FirstLayerWidth { get; } = c.Abs("first_layer_line_width", Noz(c));
    public double ExtWidth { get; } = Wd(c, "external_perimeter_line_width");
    public double PerimWidth { get; } = Wd(c, "perimeter_line_width");
    public double InfillWidth { get; } = Wd(c, "infill_line_width");
    public double SolidWidth { get; } = Wd(c, "solid_infill_line_width");
    public double TopWidth { get; } = Wd(c, "top_solid_infill_line_width");

    // Walls
    public int Perimeters { get; } = c.I("perimeters");
    public bool Arachne { get; } = c.E("perimeter_generator") == "arachne";
    public double WallTransitionLength { get; } = c.Abs("wall_transition_length", Noz(c));
    public double WallTransitionAngle { get; } = c.F("wall_transition_angle");
    public double WallTransitionFilter { get; } = c.Abs("wall_transition_filter_deviation", Noz(c));
    public int WallDistributionCount { get; } = c.I("wall_distribution_count");
    public double SplitMiddle { get; } = c.Frac("wall_split_middle_threshold");
    public double AddMiddle { get; } = c.Frac("wall_add_middle_threshold");
    public double FirstLayerMinBead { get; } = c.Abs("first_layer_min_bead_width", Noz(c));
    public double MinBeadWidth { get; } = c.Abs("min_bead_width", Noz(c));
    public double MinFeatureSize { get; } = c.Abs("min_feature_size", Noz(c));
    /// <summary>
    /// When the stripped order is, for example, "infillouterinner", w is "outerinner" and the order
    /// is OuterInner. A nonempty w that matches no case becomes InnerOuter without a warning. Only
    /// an empty remainder falls back to wall_sequence through Pick.
    /// </summary>
    public WallOrder Order { get; } = InfillOrder(c) is { Length: > 0 } o && o.Replace("infill", "") is var w && w.Length > 0
        ? w switch { "outerinner" => WallOrder.OuterInner, "innerouterinner" => WallOrder.InnerOuterInner, _ => WallOrder.InnerOuter }
        : Pick(c, warn, "wall_sequence", ("innerouter", WallOrder.InnerOuter), ("outerinner", WallOrder.OuterInner), ("innerouterinner", WallOrder.InnerOuterInner));
    /// <summary>
    /// With the same "infillouterinner" remainder this is true, because the text begins with
    /// "infill". An empty remainder reads the separate infill_first flag.
    /// </summary>
    public bool InfillFirst { get; } = InfillOrder(c) is { Length: > 0 } o ? o.StartsWith("infill") : c.B("infill_first");
    public string WallDirection { get; } = c.E("wall_direction");
    public bool AlternateExtraWall { get; } = c.B("alternate_extra_wall");
    public bool OnlyOneWallTop { get; } = c.B("only_one_wall_top");
    public bool TopSurfaceSingleWall { get; } = c.B("top_surface_single_wall");
    public bool OnlyOneWallFirstLayer { get; } = c.B("only_one_wall_first_layer");
    public bool DetectThinWall { get; } = c.B("detect_thin_wall");
    public bool GapFill { get; } = c.B("gap_fill_enabled");
    public double GapFillMinLength { get; } = c.F("gap_fill_min_length");
    public bool ExtraPerimetersOnOverhangs { get; } = c.B("extra_perimeters_on_overhangs");
    public bool SlowdownCurled { get; } = c.B("slowdown_for_curled_perimeters");
    public bool PreciseOuterWall { get; } = c.B("precise_outer_wall");
    public bool DetectOverhangWall { get; } = c.B("detect_overhang_wall");
    public bool OverhangReverse { get; } = c.B("overhang_reverse");
    /// <summary>
    /// Resolved against the perimeter width after its own fallback to line_width, not against the
    /// nozzle.
    /// </summary>
    public double OverhangReverseThreshold { get; } = c.Abs("overhang_reverse_threshold", Wd(c, "perimeter_line_width"));
    public bool EnableOverhangSpeed { get; } = c.B("enable_overhang_speed");
    /// <summary>Speed per overhang bin 0..4 (bin 0 = the outer wall speed).</summary>
    public double[] OverhangSpeed { get; } = new[] { "external_perimeter_speed", "overhang_speed_25", "overhang_speed_50", "overhang_speed_75", "overhang_speed_100" }
        .Select(k => c.Abs(k, c.F("external_perimeter_speed"))).ToArray();
    public double OverhangRoleThreshold { get; } = c.Frac("overhang_fan_threshold");
    public bool FirstLayerInnerFirst { get; } = c.B("first_layer_print_inner_first");

    // Seam
    public SeamMode Seam { get; } = Pick(c, warn, "seam_position", ("aligned", SeamMode.Aligned), ("nearest", SeamMode.Nearest), ("rear", SeamMode.Rear),
        ("back", SeamMode.Back), ("random", SeamMode.Random), ("sharpestcorner", SeamMode.SharpestCorner), ("userspecified", SeamMode.User), ("user", SeamMode.User));
    /// <summary>
    /// Each name in the map must match the normalized value exactly; any other spelling warns and
    /// uses the catalogue default.
    /// </summary>
    public CornerPref Corner { get; } = Pick(c, warn, "seam_corner_preference", ("none", CornerPref.None), ("hide", CornerPref.Hide), ("expose", CornerPref.Expose),
        ("hideorexpose", CornerPref.HideOrExpose), ("smart", CornerPref.Smart));
    public string ScarfType { get; } = c.E("seam_slope_type");
    /// <summary>Ramp start: a fraction of the layer height (percent form), or minus the height in mm.</summary>
    public double ScarfStartHeight { get; } = c.Raw("seam_slope_start_height").Trim().EndsWith('%') ? c.Frac("seam_slope_start_height") : -c.F("seam_slope_start_height");
    public double ScarfLength { get; } = c.F("seam_slope_length");
    public int ScarfSteps { get; } = c.I("seam_slope_steps");
    public bool ScarfConditional { get; } = c.B("seam_slope_conditional");
    public bool ScarfEntireLoop { get; } = c.B("seam_slope_entire_loop");
    public bool ScarfInnerWalls { get; } = c.B("seam_slope_inner_walls");
    public double ScarfAngleThreshold { get; } = c.F("scarf_angle_threshold");
    public double ScarfOverhangThreshold { get; } = c.F("scarf_overhang_threshold");
    /// <summary>
    /// For "50%" scarf_joint_speed this holds 0.5 and ScarfSpeedAbs holds 0; for a plain number it
    /// is 0 and ScarfSpeedAbs holds the number.
    /// </summary>
    public double ScarfSpeedPct { get; } = Pct(c, "scarf_joint_speed");
    public double ScarfSpeedAbs { get; } = NoPct(c, "scarf_joint_speed");
    public double ScarfFlow { get; } = c.F("scarf_joint_flow_ratio");
    public double SeamGap { get; } = c.Abs("seam_gap", Noz(c));
    public bool StaggeredInnerSeams { get; } = c.B("staggered_inner_seams");
    public Vec2 SeamUser { get; } = new(c.F("seam_user_x"), c.F("seam_user_y"));
    public bool WipeOnLoops { get; } = c.B("wipe_on_loops");
    public bool Wipe { get; } = c.B("wipe");
    public double WipeDistance { get; } = c.F("wipe_distance");
    /// <summary>
    /// Resolved against travel_speed, so a relative wipe speed scales with the travel speed.
    /// </summary>
    public double WipeSpeed { get; } = c.Abs("wipe_speed", c.F("travel_speed"));

    // Infill
    public double Density { get; } = c.F("fill_density") / 100;
    /// <summary>
    /// The only infill value with a setter, so it can be changed after reading, unlike the other
    /// values here.
    /// </summary>
    public string Pattern { get; set; } = c.E("fill_pattern");
    public bool AlignInfill { get; } = c.B("align_infill_to_model");
    public bool SmallAreaFlow { get; } = c.B("small_area_infill_flow_compensation");
    /// <summary>
    /// Splits the model on ';' and newline, then each entry on ','. An entry is kept only when it
    /// has exactly two parts and both parse under the invariant culture. For example,
    /// "0,0;0.2,0.4;1,2,3;a,1" keeps (0,0) and (0.2,0.4). Surrounding spaces are allowed because
    /// NumberStyles.Float permits leading and trailing white space.
    /// </summary>
    public List<(double, double)> SmallAreaModel { get; } = c.Raw("small_area_infill_flow_compensation_model").Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split(',').Select(x => double.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray())
        .Where(p => p.Length == 2 && !p.Any(double.IsNaN)).Select(p => (p[0], p[1])).ToList();
    public double FillAngle { get; } = c.F("fill_angle");
    public double[] InfillAngles { get; } = c.List("infill_angles");
    public double InfillOverlapFrac { get; } = c.Frac("infill_wall_overlap");
    public double AnchorLength { get; } = c.Abs("infill_anchor", Wd(c, "infill_line_width"));
    public double AnchorMax { get; } = c.F("infill_anchor_max");
    public bool ConnectLines { get; } = c.B("infill_connect_lines");
    public int InfillEveryLayers { get; } = c.I("infill_every_layers");
    public bool OnlyWhereNeeded { get; } = c.B("infill_only_where_needed");
    public double SolidBelowArea { get; } = c.F("solid_infill_below_area");
    public int SolidEveryLayers { get; } = c.I("solid_infill_every_layers");
    public int GradualSteps { get; } = c.I("gradual_infill_steps");
    public double GradualStepHeight { get; } = c.F("gradual_infill_step_height");
    public double LightningPrune { get; } = c.F("lightning_prune_angle");
    public double LightningStraighten { get; } = c.F("lightning_straightening_angle");
    public int InfillMultiplier { get; } = c.I("infill_multiplier");
    public int InfillWallCount { get; } = c.I("infill_wall_count");
    public bool RandomizeStart { get; } = c.B("infill_randomize_start");

    // Shells, bridges
    public int TopLayers { get; } = c.I("top_solid_layers");
    public int BottomLayers { get; } = c.I("bottom_solid_layers");
    public string TopPattern { get; } = c.E("top_fill_pattern");
    public string BottomPattern { get; } = c.E("bottom_fill_pattern");
    public string SolidPattern { get; } = c.E("solid_infill_pattern");
    public double SolidAngle { get; } = c.F("solid_infill_angle");
    public double SolidRotate { get; } = c.F("solid_infill_rotate_per_layer");
    public double TopFlow { get; } = c.F("top_surface_flow_ratio");
    public double BottomFlow { get; } = c.F("bottom_surface_flow_ratio");
    public double SkinOverlapFrac { get; } = c.Frac("top_bottom_infill_wall_overlap");
    public double SkinRemoveWidth { get; } = c.F("skin_remove_width");
    public int SkinOutlineCount { get; } = c.I("skin_outline_count");
    public double BridgeFlow { get; } = c.F("bridge_flow");
    public double BridgeDensity { get; } = c.Frac("bridge_density");
    public double BridgeAngle { get; } = c.F("bridge_angle");
    public bool ThickBridges { get; } = c.B("thick_bridges");
    /// <summary>
    /// Pick maps three spellings; anything else warns and falls back to the catalogue default.
    /// </summary>
    public InternalBridgeMode InternalBridges { get; } = Pick(c, warn, "internal_bridge_mode", ("disabled", InternalBridgeMode.Disabled),
        ("limited", InternalBridgeMode.Limited), ("nofilter", InternalBridgeMode.NoFilter));

    // Speeds, first layer
    public double ExtSpeed { get; } = c.F("external_perimeter_speed");
    public double PerimSpeed { get; } = c.F("perimeter_speed");
    /// <summary>
    /// Resolved against the external perimeter speed; SpeedFor does not read this value.
    /// </summary>
    public double SmallPerimSpeed { get; } = c.Abs("small_perimeter_speed", c.F("external_perimeter_speed"));
    public double SmallPerimRadius { get; } = c.F("small_perimeter_threshold");
    public double InfillSpeed { get; } = c.F("infill_speed");
    public double SolidSpeed { get; } = c.F("solid_infill_speed");
    public double TopSpeed { get; } = c.F("top_solid_infill_speed");
    public double BottomSpeed { get; } = c.F("bottom_solid_infill_speed");
    public double GapFillSpeed { get; } = c.F("gap_fill_speed");
    public double BridgeSpeed { get; } = c.F("bridge_speed");
    /// <summary>
    /// Resolved against bridge_speed. SpeedFor uses it for Bridge only when its internalBridge
    /// argument is true.
    /// </summary>
    public double InternalBridgeSpeed { get; } = c.Abs("internal_bridge_speed", c.F("bridge_speed"));
    public double TravelSpeed { get; } = c.F("travel_speed");
    public double FirstLayerSpeed { get; } = c.F("first_layer_speed");
    public double FirstLayerInfillSpeed { get; } = c.F("first_layer_infill_speed");
    public double FirstLayerTravelSpeed { get; } = c.Abs("first_layer_travel_speed", c.F("travel_speed"));
    /// <summary>
    /// The number of layers over which SpeedFor ramps from first-layer speeds to full speeds; at 1
    /// or less, every layer after the first runs at full speed.
    /// </summary>
    public int SlowDownLayers { get; } = c.I("slow_down_layers");
    public double FirstLayerFlow { get; } = c.F("first_layer_flow_ratio");

    // Multi-material, prime tower
    public int ExtruderCount { get; } = c.I("extruder_count");
    public int PerimeterExtruder { get; } = c.I("perimeter_extruder");
    public int InfillExtruder { get; } = c.I("infill_extruder");
    public int SolidInfillExtruder { get; } = c.I("solid_infill_extruder");
    public bool WipeTower { get; } = c.B("wipe_tower");
    public double TowerX { get; } = c.F("wipe_tower_x");
    public double TowerY { get; } = c.F("wipe_tower_y");
    public double TowerWidth { get; } = c.F("wipe_tower_width");
    public double TowerRotation { get; } = c.F("wipe_tower_rotation_angle");
    public double TowerBrim { get; } = c.F("wipe_tower_brim_width");
    public bool WipeTowerNoSparse { get; } = c.B("wipe_tower_no_sparse_layers");
    public double TowerSpacing { get; } = c.Frac("wipe_tower_extra_spacing");
    public int TowerExtruder { get; } = c.I("wipe_tower_extruder");
    public string TowerWallType { get; } = c.E("wipe_tower_wall_type");
    public double PrimeVolume { get; } = c.F("prime_volume");
    public double[] FlushMatrix { get; } = c.List("flush_volumes_matrix");
    public double FlushMultiplier { get; } = c.F("flush_multiplier");
    public double FlushDefault { get; } = c.F("flush_volume_default");
    public double MinPurge { get; } = c.F("filament_minimal_purge_on_wipe_tower");

    // Five-axis
    public string NonPlanarPattern { get; } = c.E("nonplanar_infill_pattern");
    public string NonPlanarSolidPattern { get; } = c.E("nonplanar_solid_infill_pattern");
    /// <summary>
    /// An entry that is not a valid GUID becomes Guid.Empty rather than being dropped, so the list
    /// keeps one item per comma-separated entry.
    /// </summary>
    public List<Guid> PlateObjectIds { get; } = c.Raw("plate_object_ids").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty).ToList();
    public double CHoldMaxTilt { get; } = c.F("c_hold_max_tilt");
    public bool NonPlanarRadial { get; } = c.B("nonplanar_radial_lines");

    // Fan, ironing, fuzzy skin, spiral vase
    public double BridgeFan { get; } = c.F("bridge_fan_speed");
    public bool OverhangFan { get; } = c.B("enable_overhang_bridge_fan");
    public double OverhangFanSpeed { get; } = c.F("overhang_fan_speed");
    public double IroningFan { get; } = c.F("ironing_fan_speed");
    /// <summary>
    /// "noironing", "none" and "no" all map to None; any other unknown spelling warns and takes the
    /// default.
    /// </summary>
    public IroningType Ironing { get; } = Pick(c, warn, "ironing_type", ("noironing", IroningType.None), ("none", IroningType.None), ("no", IroningType.None),
        ("top", IroningType.Top), ("topmost", IroningType.Topmost), ("solid", IroningType.Solid));
    /// <summary>
    /// An exact comparison with no warning: any other pattern value reads as not concentric.
    /// </summary>
    public bool IroningConcentric { get; } = c.E("ironing_pattern") == "concentric";
    public double IroningFlowFrac { get; } = c.Frac("ironing_flow");
    public double IroningSpacing { get; } = c.F("ironing_spacing");
    public double IroningSpeed { get; } = c.F("ironing_speed");
    public double IroningAngle { get; } = c.F("ironing_angle");
    public double IroningInset { get; } = c.F("ironing_inset");
    public FuzzyMode Fuzzy { get; } = Pick(c, warn, "fuzzy_skin", ("none", FuzzyMode.None), ("external", FuzzyMode.External), ("all", FuzzyMode.All),
        ("allwalls", FuzzyMode.AllWalls));
    public double FuzzyThickness { get; } = c.F("fuzzy_skin_thickness");
    public double FuzzyPointDist { get; } = c.F("fuzzy_skin_point_distance");
    public bool FuzzyFirstLayer { get; } = c.B("fuzzy_skin_first_layer");
    public FuzzyNoise FuzzyNoise { get; } = Pick(c, warn, "fuzzy_skin_noise_type", ("classic", FuzzyNoise.Classic), ("perlin", FuzzyNoise.Perlin),
        ("billow", FuzzyNoise.Billow), ("ridgedmulti", FuzzyNoise.RidgedMulti), ("voronoi", FuzzyNoise.Voronoi));
    public double FuzzyScale { get; } = c.F("fuzzy_skin_scale");
    public int FuzzyOctaves { get; } = c.I("fuzzy_skin_octaves");
    public double FuzzyPersistence { get; } = c.F("fuzzy_skin_persistence");
    public bool Spiral { get; } = c.B("spiral_mode");
    public bool SpiralSmooth { get; } = c.B("spiral_mode_smooth");
    public double SpiralMaxSmoothing { get; } = c.Abs("spiral_mode_max_xy_smoothing", Noz(c));
    public int SpiralBottomLayers { get; } = c.I("spiral_bottom_layers");

    // Travel, sequence
    public bool AvoidCrossing { get; } = c.B("avoid_crossing_perimeters");
    public double MaxDetourPct { get; } = Pct(c, "avoid_crossing_perimeters_max_detour");
    public double MaxDetourAbs { get; } = NoPct(c, "avoid_crossing_perimeters_max_detour");
    public CombMode Combing { get; } = Pick(c, warn, "combing_mode", ("off", CombMode.Off), ("all", CombMode.All), ("notinskin", CombMode.NotInSkin),
        ("infillonly", CombMode.InfillOnly));
    public bool ReduceInfillRetraction { get; } = c.B("reduce_infill_retraction");
    public double TravelAvoid { get; } = c.F("travel_avoid_distance");
    public double RetractMinTravel { get; } = c.F("retract_before_travel");
    /// <summary>
    /// Pick returns a bool here: "byobject" is true and "bylayer" is false.
    /// </summary>
    public bool ByObject { get; } = Pick(c, warn, "print_sequence", ("bylayer", false), ("byobject", true));

    /// <summary>Line width of a role; the first-layer width, when set, on the first layer.</summary>
    public double WidthFor(PathRole role, bool firstLayer = false)
    {
        // A positive first-layer width overrides every role on the first layer, including walls
        // and ironing.
        if (firstLayer && FirstLayerWidth > 0) return FirstLayerWidth;
        // Gap fill and thin walls share the perimeter width, and bridges share the solid width.
        // Roles not listed, such as Travel, get LineWidth.
        return role switch
        {
            PathRole.ExternalPerimeter => ExtWidth,
            PathRole.Perimeter or PathRole.OverhangPerimeter or PathRole.GapFill or PathRole.Thin => PerimWidth,
            PathRole.InternalInfill => InfillWidth,
            PathRole.SolidInfill or PathRole.BottomSolidInfill or PathRole.Bridge => SolidWidth,
            PathRole.TopSolidInfill or PathRole.Ironing => TopWidth,
            _ => LineWidth,
        };
    }

    /// <summary>
    /// The usual case: for Bridge this yields BridgeSpeed, never InternalBridgeSpeed.
    /// </summary>
    public double SpeedFor(PathRole role, int layer) => SpeedFor(role, layer, false);

    /// <summary>Speed of a role on a layer: the first-layer speeds on layer 0, ramping linearly to the
    /// role speed over slow_down_layers.</summary>
    public double SpeedFor(PathRole role, int layer, bool internalBridge)
    {
        // Overhang walls take the plain external speed here; the per-bin OverhangSpeed array is
        // not consulted. Roles not listed use PerimSpeed.
        double full = role switch
        {
            PathRole.ExternalPerimeter or PathRole.OverhangPerimeter => ExtSpeed,
            PathRole.GapFill or PathRole.Thin => GapFillSpeed,
            PathRole.InternalInfill => InfillSpeed,
            PathRole.SolidInfill => SolidSpeed,
            PathRole.TopSolidInfill => TopSpeed,
            PathRole.BottomSolidInfill => BottomSpeed,
            PathRole.Bridge => internalBridge ? InternalBridgeSpeed : BridgeSpeed,
            PathRole.Ironing => IroningSpeed,
            PathRole.Travel => TravelSpeed,
            _ => PerimSpeed,
        };
        // Every infill role, solid or sparse, shares the first-layer infill speed. Travel has its
        // own first-layer speed, and all other roles, including bridges and ironing, use
        // FirstLayerSpeed.
        double first = role switch
        {
            PathRole.InternalInfill or PathRole.SolidInfill or PathRole.TopSolidInfill or PathRole.BottomSolidInfill => FirstLayerInfillSpeed,
            PathRole.Travel => FirstLayerTravelSpeed,
            _ => FirstLayerSpeed,
        };
        // Layer 0, and any negative index, returns the first-layer speed outright.
        if (layer <= 0) return first;
        // A linear ramp. With SlowDownLayers 3, first 20 and full 80, layer 1 gives 20 + 60·1/3 =
        // 40, layer 2 gives 60 and layer 3 gives 80. Division by zero cannot happen: this line is
        // reached only when layer ≥ 1 and layer < SlowDownLayers.
        if (layer < SlowDownLayers) return first + (full - first) * layer / SlowDownLayers;
        return full;
    }
}
