/*
 * Defines the slicing surface modes as an enum and gathers, in one static class, the string keys
 * used to look up slicing settings. The keys are grouped by topic: tilt limits, layer heights, the
 * conical, cylindrical, curved and five-axis parameters, and then general slice-processing
 * options. The keys are compile-time constants, so any code that uses them gets the text built in
 * when that code is compiled. Inside SlicingKeys the constant SlicingMode hides the enum of the
 * same name, so code in that class must qualify the enum to reach it.
 */
namespace RALRAVIK.Slicing;

/// <summary>
/// Each member has an explicit number, so a stored or converted integer keeps meaning the same mode
/// even if members are reordered. An integer outside 0 to 4 still casts to this type without error.
/// </summary>
public enum SlicingMode
{
    Planar = 0,
    Conical = 1,
    Cylindrical = 2,
    Curved = 3,
    Auto5Axis = 4,
}

/// <summary>
/// Configuration keys for mesh-slicing settings.
/// </summary>
public static class SlicingKeys
{
    /// <summary>slicing_mode: slicing surface mode.</summary>
    public const string SlicingMode = "slicing_mode";

    /// <summary>
    /// Angle limits and a tolerance for nonplanar slicing, kept apart from the per-mode groups
    /// below.
    /// </summary>
    public const string MaxTiltAngle = "max_tilt_angle";
    public const string OverhangThresholdAngle = "overhang_threshold_angle";
    public const string NonplanarTolerance = "nonplanar_tolerance";

    public const string LayerHeight = "layer_height";
    public const string FirstLayerHeight = "first_layer_height";
    public const string MinLayerHeight = "min_layer_height";
    public const string MaxLayerHeight = "max_layer_height";
    public const string NozzleDiameter = "nozzle_diameter";
    public const string AdaptiveLayerHeight = "adaptive_layer_height";
    public const string AdaptiveQuality = "adaptive_quality";
    public const string AdaptiveLayerVariationStep = "adaptive_layer_variation_step";
    public const string LayerHeightProfile = "layer_height_profile";

    /// <summary>
    /// cone_core_radius and conical_core_radius are two different strings, so a value stored under
    /// one is not found by a lookup with the other.
    /// </summary>
    public const string ConicalAngle = "conical_angle";
    public const string ConicalAxisX = "conical_axis_x";
    public const string ConicalAxisY = "conical_axis_y";
    public const string ConeCoreRadius = "cone_core_radius";
    public const string ConicalCoreRadius = "conical_core_radius";
    public const string ConicalFlatCore = "conical_flat_core";
    public const string ConicalDirection = "conical_direction";
    public const string ConicalTransitionHeight = "conical_transition_height";
    public const string ConicalLayerHeight = "conical_layer_height";

    /// <summary>
    /// Cylindrical keys follow the same pattern as the conical ones: axis position, core radius,
    /// layer height and direction.
    /// </summary>
    public const string CylindricalAxisX = "cylindrical_axis_x";
    public const string CylindricalAxisY = "cylindrical_axis_y";
    public const string CylindricalCoreRadius = "cylindrical_core_radius";
    public const string CylindricalLayerHeight = "cylindrical_layer_height";
    public const string CylindricalDirection = "cylindrical_direction";

    public const string CurvedSource = "curved_source";
    public const string CurvedAngle = "curved_angle";
    public const string CurvedTransitionHeight = "curved_transition_height";
    public const string CurvedGridCell = "curved_grid_cell";
    public const string CurvedLayerHeight = "curved_layer_height";
    /// <summary>
    /// The automatic five-axis keys share this block with the curved-surface keys, and
    /// head_max_tilt and nonplanar_allow_low_tilt carry no mode prefix.
    /// </summary>
    public const string Auto5AxisStrategies = "auto_5axis_strategies";
    public const string Auto5AxisMinCureArea = "auto_5axis_min_cure_area";
    public const string Auto5AxisMinCureFraction = "auto_5axis_min_cure_fraction";
    public const string HeadMaxTilt = "head_max_tilt";
    public const string NonplanarAllowLowTilt = "nonplanar_allow_low_tilt";
    public const string Auto5AxisPrefer = "auto_5axis_prefer";

    /// <summary>
    /// The remaining keys cover options not tied to one surface mode: compensation, holes,
    /// overhangs, multi-material, interlocking, solid layers and modifiers.
    /// </summary>
    public const string SliceClosingRadius = "slice_closing_radius";
    public const string SlicingModeFill = "slicing_mode_fill";
    public const string XySizeCompensation = "xy_size_compensation";
    public const string XyHoleCompensation = "xy_hole_compensation";
    public const string ElephantFootCompensation = "elephant_foot_compensation";
    public const string ElephantFootCompensationLayers = "elephant_foot_compensation_layers";
    public const string Resolution = "resolution";
    public const string HoleToPolyhole = "hole_to_polyhole";
    public const string HoleToPolyholeThreshold = "hole_to_polyhole_threshold";
    public const string HoleToPolyholeTwisted = "hole_to_polyhole_twisted";
    public const string MakeOverhangPrintable = "make_overhang_printable";
    public const string MakeOverhangPrintableAngle = "make_overhang_printable_angle";
    public const string MakeOverhangPrintableHoleSize = "make_overhang_printable_hole_size";
    public const string MmuSegmentedRegionMaxWidth = "mmu_segmented_region_max_width";
    public const string MmuInterfaceOverlap = "mmu_interface_overlap";
    public const string InterlockingBeam = "interlocking_beam";
    public const string InterlockingBeamWidth = "interlocking_beam_width";
    public const string InterlockingDepth = "interlocking_depth";
    public const string InterlockingBeamLayerCount = "interlocking_beam_layer_count";
    public const string InterlockingBoundaryAvoidance = "interlocking_boundary_avoidance";
    public const string TopSolidLayers = "top_solid_layers";
    public const string BottomSolidLayers = "bottom_solid_layers";
    public const string TopSolidMinThickness = "top_solid_min_thickness";
    public const string BottomSolidMinThickness = "bottom_solid_min_thickness";
    public const string BridgeMinAnchorFraction = "bridge_min_anchor_fraction";
    public const string ModifierPriority = "modifier_priority";
    public const string ModifierOrder = "modifier_order";
    public const string PreciseZHeight = "precise_z_height";
}
