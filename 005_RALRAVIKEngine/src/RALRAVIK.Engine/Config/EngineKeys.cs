/*
 * Names the config keys the engine reads and holds two lookup tables for them. Aliases maps each
 * canonical key to one or more other spellings of the same setting, and Defaults gives a fallback
 * value for every key declared here. Both tables use ordinal, case-sensitive comparison, so a
 * differently cased key will not match. All values are stored as text and must be parsed by
 * whatever reads them; decimals use a dot, e.g. "0.2".
 */
using System;
using System.Collections.Generic;

namespace RALRAVIK.Engine.Config;

/// <summary>Engine-consumed config keys (PrusaSlicer-style names).</summary>
public static class EngineKeys
{
    // Slicing
    public const string SlicingStrategy = "slicing_mode";
    /// <summary>
    /// Defaults to "0.2"; it has no alias entry.
    /// </summary>
    public const string LayerHeight = "layer_height";
    /// <summary>
    /// Defaults to "0.25" and also accepts the alias "initial_layer_print_height".
    /// </summary>
    public const string FirstLayerHeight = "first_layer_height";
    // Conical
    public const string ConicalAngle = "conical_angle";
    /// <summary>
    /// Defaults to "outward"; the cone keys from here to the core radius each take one "cone_"
    /// alias, e.g. "cone_direction".
    /// </summary>
    public const string ConicalDirection = "conical_direction";
    /// <summary>
    /// Both axis coordinates default to "0".
    /// </summary>
    public const string ConeAxisX = "conical_axis_x";
    public const string ConeAxisY = "conical_axis_y";
    /// <summary>
    /// Defaults to "-1", the only negative default in the table.
    /// </summary>
    public const string ConicalCoreRadius = "conical_core_radius";
    /// <summary>
    /// Defaults to "by_layer" and has no alias.
    /// </summary>
    public const string PrintSequence = "print_sequence";

    // Widths / walls / infill
    public const string LineWidth = "line_width";
    /// <summary>
    /// Perimeter and infill widths default to "0.45", while the outer wall defaults narrower at
    /// "0.42".
    /// </summary>
    public const string PerimeterLineWidth = "perimeter_line_width";
    public const string OuterWallLineWidth = "external_perimeter_line_width";
    public const string InfillLineWidth = "infill_line_width";
    /// <summary>
    /// The member is named WallLoops but the key is "perimeters"; "wall_loops" is accepted as an
    /// alias, and the default is "2".
    /// </summary>
    public const string WallLoops = "perimeters";
    public const string TopShellLayers = "top_solid_layers";
    public const string BottomShellLayers = "bottom_solid_layers";
    /// <summary>
    /// Defaults to "15" with no percent sign; "sparse_infill_density" is its alias.
    /// </summary>
    public const string InfillDensity = "fill_density";
    public const string InfillPattern = "fill_pattern";
    public const string InfillAngle = "fill_angle";

    // Speeds
    public const string OuterWallSpeed = "external_perimeter_speed";
    /// <summary>
    /// InnerWallSpeed maps to "perimeter_speed" and defaults to "60", faster than the outer wall's
    /// "40".
    /// </summary>
    public const string InnerWallSpeed = "perimeter_speed";
    public const string InfillSpeed = "infill_speed";
    public const string SolidInfillSpeed = "solid_infill_speed";
    public const string TopSurfaceSpeed = "top_solid_infill_speed";
    public const string SupportSpeed = "support_speed";
    public const string SkirtSpeed = "skirt_brim_speed";
    public const string FirstLayerSpeed = "first_layer_speed";
    public const string TravelSpeed = "travel_speed";
    /// <summary>
    /// B and C axis limits default to "300" and "90"; neither has an alias.
    /// </summary>
    public const string BAxisSpeed = "b_axis_max_speed";
    public const string CAxisSpeed = "c_axis_max_speed";

    // Support
    public const string EnableSupport = "enable_support";
    /// <summary>
    /// Defaults to "0", so support is off unless a config sets it.
    /// </summary>
    public const string SupportThresholdAngle = "support_threshold_angle";
    public const string SupportLineSpacing = "support_base_pattern_spacing";
    public const string SupportXyDistance = "support_object_xy_distance";
    public const string SupportTopZDistance = "support_top_z_distance";

    // Skirt / brim
    public const string SkirtLoops = "skirt_loops";
    public const string SkirtDistance = "skirt_distance";
    public const string BrimType = "brim_type";
    public const string BrimWidth = "brim_width";

    // Retraction / travel lift
    public const string RetractLength = "retract_length";
    /// <summary>
    /// Retraction length and speed accept the "retraction_" spellings as aliases and default to
    /// "0.8" and "35".
    /// </summary>
    public const string RetractSpeed = "retract_speed";
    /// <summary>
    /// Defaults to "0.4" with no alias; it is a separate key from travel_lift ("2") and
    /// travel_lift_reorient ("8").
    /// </summary>
    public const string ZHop = "z_hop";
    /// <summary>
    /// The two lift keys below accept the "fiveaxis_travel_lift" and "fiveaxis_reorient_lift"
    /// aliases.
    /// </summary>
    public const string TravelLift = "travel_lift";
    public const string ReorientLift = "travel_lift_reorient";

    // Subdivision
    public const string MaxSegmentMm = "max_segment_length";
    /// <summary>
    /// Segment length and angle each take two aliases, e.g. "subdivide_max_length" and
    /// "motion_max_segment_mm", and default to "0.5" and "1".
    /// </summary>
    public const string MaxSegmentDeg = "max_segment_angle";

    // Collision
    public const string CollisionCheck = "collision_check";

    // Machine
    public const string PrinterModel = "printer_model";
    /// <summary>
    /// Defaults to "0.4"; it has no alias.
    /// </summary>
    public const string NozzleDiameter = "nozzle_diameter";
    /// <summary>
    /// Defaults to "60" and accepts "kinematics_pivot_l".
    /// </summary>
    public const string PivotLength = "machine_pivot_length";
    /// <summary>
    /// Defaults to "0"; its alias is "kinematics_cx".
    /// </summary>
    public const string CAxisX = "machine_c_axis_x";
    /// <summary>
    /// Defaults to "0"; its alias is "kinematics_cy0", which does not follow the pattern of the X
    /// alias.
    /// </summary>
    public const string CAxisY = "machine_c_axis_y";
    /// <summary>
    /// Defaults to "0"; its alias is "kinematics_hy".
    /// </summary>
    public const string HeadY = "machine_head_y";
    /// <summary>
    /// Defaults to "43.3", the one machine default with a fractional part, and accepts
    /// "frame_mode_frequency".
    /// </summary>
    public const string FrameModeHz = "machine_frame_mode_hz";
    /// <summary>
    /// The default holds an escaped newline, so the value spans two G-code lines;
    /// "machine_start_gcode" is its alias.
    /// </summary>
    public const string StartGCode = "start_gcode";
    /// <summary>
    /// The default is seven commands joined by newlines; "machine_end_gcode" is its alias.
    /// </summary>
    public const string EndGCode = "end_gcode";

    // Filament
    public const string FilamentDiameter = "filament_diameter";
    public const string FilamentDensity = "filament_density";
    public const string FilamentCost = "filament_cost";
    public const string FilamentType = "filament_type";
    /// <summary>
    /// NozzleTemp maps to the key "temperature", defaults to "210" and accepts
    /// "nozzle_temperature".
    /// </summary>
    public const string NozzleTemp = "temperature";
    /// <summary>
    /// Defaults to "215", five above the regular nozzle default, and accepts two aliases.
    /// </summary>
    public const string NozzleTempFirst = "first_layer_temperature";
    /// <summary>
    /// Bed temperatures for the first and later layers both default to "60".
    /// </summary>
    public const string BedTemp = "bed_temperature";
    public const string BedTempFirst = "first_layer_bed_temperature";
    /// <summary>
    /// FanSpeed maps to "max_fan_speed", defaults to "100" and accepts "fan_max_speed".
    /// </summary>
    public const string FanSpeed = "max_fan_speed";
    /// <summary>
    /// Defaults to "50" and, like the other filament material keys, has no alias.
    /// </summary>
    public const string FilamentTensile = "filament_tensile_strength";

    /// <summary>Legacy/OrcaSlicer alias → canonical key.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Aliases =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [ConicalAngle] = new[] { "cone_angle" },
            [ConicalDirection] = new[] { "cone_direction" },
            [ConeAxisX] = new[] { "cone_axis_x" },
            [ConeAxisY] = new[] { "cone_axis_y" },
            [ConicalCoreRadius] = new[] { "cone_core_radius" },
            [RetractLength] = new[] { "retraction_length" },
            [RetractSpeed] = new[] { "retraction_speed" },
            [TravelLift] = new[] { "fiveaxis_travel_lift" },
            [ReorientLift] = new[] { "fiveaxis_reorient_lift" },
            [MaxSegmentMm] = new[] { "subdivide_max_length", "motion_max_segment_mm" },
            [MaxSegmentDeg] = new[] { "subdivide_max_angle", "motion_max_segment_deg" },
            [PivotLength] = new[] { "kinematics_pivot_l" },
            [CAxisX] = new[] { "kinematics_cx" },
            [CAxisY] = new[] { "kinematics_cy0" },
            [HeadY] = new[] { "kinematics_hy" },
            [FrameModeHz] = new[] { "frame_mode_frequency" },
            [StartGCode] = new[] { "machine_start_gcode" },
            [EndGCode] = new[] { "machine_end_gcode" },
            [NozzleTemp] = new[] { "nozzle_temperature" },
            [NozzleTempFirst] = new[] { "first_layer_nozzle_temperature", "nozzle_temperature_initial_layer" },
            [FanSpeed] = new[] { "fan_max_speed" },
            [WallLoops] = new[] { "wall_loops" },
            [InfillDensity] = new[] { "sparse_infill_density" },
            [FirstLayerHeight] = new[] { "initial_layer_print_height" },
        };

    /// <summary>Defaults for the engine's config.</summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [SlicingStrategy] = "planar",
            [LayerHeight] = "0.2",
            [FirstLayerHeight] = "0.25",
            [ConicalAngle] = "45",
            [ConicalDirection] = "outward",
            [ConeAxisX] = "0",
            [ConeAxisY] = "0",
            [ConicalCoreRadius] = "-1",
            [PrintSequence] = "by_layer",
            [LineWidth] = "0.45",
            [PerimeterLineWidth] = "0.45",
            [OuterWallLineWidth] = "0.42",
            [InfillLineWidth] = "0.45",
            [WallLoops] = "2",
            [TopShellLayers] = "4",
            [BottomShellLayers] = "3",
            [InfillDensity] = "15",
            [InfillPattern] = "rectilinear",
            [InfillAngle] = "45",
            [OuterWallSpeed] = "40",
            [InnerWallSpeed] = "60",
            [InfillSpeed] = "80",
            [SolidInfillSpeed] = "70",
            [TopSurfaceSpeed] = "40",
            [SupportSpeed] = "60",
            [SkirtSpeed] = "40",
            [FirstLayerSpeed] = "25",
            [TravelSpeed] = "150",
            [BAxisSpeed] = "300",
            [CAxisSpeed] = "90",
            [EnableSupport] = "0",
            [SupportThresholdAngle] = "50",
            [SupportLineSpacing] = "2.5",
            [SupportXyDistance] = "0.35",
            [SupportTopZDistance] = "0.2",
            [SkirtLoops] = "1",
            [SkirtDistance] = "3",
            [BrimType] = "auto_brim",
            [BrimWidth] = "5",
            [RetractLength] = "0.8",
            [RetractSpeed] = "35",
            [ZHop] = "0.4",
            [TravelLift] = "2",
            [ReorientLift] = "8",
            [MaxSegmentMm] = "0.5",
            [MaxSegmentDeg] = "1",
            [CollisionCheck] = "error",
            [PrinterModel] = "RALRAVIK-250",
            [NozzleDiameter] = "0.4",
            [PivotLength] = "60",
            [CAxisX] = "0",
            [CAxisY] = "0",
            [HeadY] = "0",
            [FrameModeHz] = "43.3",
            [StartGCode] = "G28 ; home all\nG90",
            [EndGCode] = "M104 S0\nM140 S0\nM107\nG91\nG1 Z10 F600\nG90\nM84",
            [FilamentDiameter] = "1.75",
            [FilamentDensity] = "1.24",
            [FilamentCost] = "1200",
            [FilamentType] = "PLA",
            [NozzleTemp] = "210",
            [NozzleTempFirst] = "215",
            [BedTemp] = "60",
            [BedTempFirst] = "60",
            [FanSpeed] = "100",
            [FilamentTensile] = "50",
        };
}
