/*
 * Reads every setting the planner and the G-code writer need out of a ConfigSet once, through a
 * Cfg wrapper that supplies each key's default when it is absent. Because each property is private
 * init, only From can fill them, so an instance holds fixed values. From keeps the Cfg in _c,
 * because RoleSpeed, FirstLayerSpeed and the per-tool toolchange lookups read their keys from it
 * again on every call. A few values are derived from others as they are read: the deretract speed,
 * the wipe speed and the cooling flag.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Motion;

/// <summary>The settings the motion planner and the G-code writer read, taken once from a ConfigSet.
/// Speeds in mm/s (rotary deg/s), lengths in mm, times in s.</summary>
public sealed class PlannerSettings
{
    /// <summary>
    /// Set only in From's initializer. The per-role and per-tool methods below dereference it, so
    /// they work only on an instance returned by From.
    /// </summary>
    private Cfg _c = null!;

    /// <summary>
    /// Each call builds a new Cfg and reads every key again. Nothing is cached between calls.
    /// </summary>
    public static PlannerSettings From(ConfigSet settings)
    {
        var c = new Cfg(settings);
        // These three are read first because later fields derive from them. For example,
        // deretract_speed 0 with retract_speed 35 gives DeretractSpeed 35, and travel_speed 150
        // gives WipeSpeed its 150 mm/s base and a 120 mm/s default.
        double travel = c.F("travel_speed", 150), retractSpeed = c.F("retract_speed", 35), deretract = c.F("deretract_speed", 0);
        // The object initializer can assign the private-init properties and _c only because it
        // runs inside the class.
        return new PlannerSettings
        {
            _c = c,
            // extrusion
            FilamentDiameter = c.F("filament_diameter", 1.75),
            ExtrusionMultiplier = c.F("extrusion_multiplier", 1),
            MaxVolumetricSpeed = c.F("filament_max_volumetric_speed", 0),
            PerimeterSpeed = c.F("perimeter_speed", 60),
            TravelSpeed = travel,
            MinPrintSpeed = c.F("min_print_speed", 10),
            // retraction and wipe
            RetractLength = c.F("retract_length", 0.8),
            RetractSpeed = retractSpeed,
            DeretractSpeed = deretract > 0 ? deretract : retractSpeed,
            RetractRestartExtra = c.F("retract_restart_extra", 0),
            RetractBeforeTravel = c.F("retract_before_travel", 1),
            RetractBeforeWipe = c.Pct("retract_before_wipe", 1, 0),
            RetractWhenChangingLayer = c.B("retract_when_changing_layer", true),
            FirmwareRetraction = c.B("use_firmware_retraction", false),
            Wipe = c.B("wipe", false),
            WipeDistance = c.F("wipe_distance", 1),
            WipeSpeed = c.Pct("wipe_speed", travel, 0.8 * travel),
            // travels
            ZHop = c.F("z_hop", 0.4),
            TravelLift = c.F("travel_lift", 2),
            TravelLiftReorient = c.F("travel_lift_reorient", 8),
            TravelLiftPolicy = c.S("travel_lift_policy", "adaptive").Trim().ToLowerInvariant(),
            TravelSafeClearance = c.F("travel_safe_clearance", 5),
            TravelVerify = c.B("travel_verify", true),
            TravelVerifyClearance = c.F("travel_verify_clearance", 1),
            TravelVerifyRounds = (int)Math.Round(c.F("travel_verify_rounds", 4)),
            ReorientThresholdDeg = c.F("reorient_threshold_deg", 1),
            StartLift = c.F("start_lift", 10),
            ParkLift = c.F("park_lift", 10),
            StartC = c.F("start_c", 0),
            // path subdivision and axes
            MaxSegmentLength = c.F("max_segment_length", 0.5),
            MaxSegmentAngle = c.F("max_segment_angle", 1),
            SphericalAxis = c.B("spherical_axis_interpolation", false),
            MaxBSpeed = c.F("b_axis_max_speed", 300),
            MaxCSpeed = c.F("c_axis_max_speed", 90),
            VerticalEpsDeg = c.F("vertical_eps_deg", 0.05),
            AxisSpeedMargin = c.F("axis_speed_margin", 0.98),
            AccelMargin = c.F("accel_margin", 0.98),
            Jerk = [c.F("machine_max_jerk_x", 10), c.F("machine_max_jerk_y", 10), c.F("machine_max_jerk_z", 1),
                    c.F("machine_max_jerk_b", 10), c.F("machine_max_jerk_c", 5)],
            // time model
            Retime = c.B("retime", true),
            RetimeMethod = c.S("retime_method", "lookahead").Trim().ToLowerInvariant(),
            RetimeMaxPasses = (int)Math.Round(c.F("retime_max_passes", 400)),
            Detune = c.B("vertex_rate_detune", true),
            DetuneLow = c.F("detune_band_low", 0.7),
            DetuneHigh = c.F("detune_band_high", 1.5),
            DetuneMargin = c.F("detune_margin", 0.03),
            // cooling
            Cooling = c.B("cooling", true) && c.B("slowdown_for_layer_cooling", true),
            SlowDownLayerTime = c.F("slow_down_layer_time", 8),
            MinLayerTime = c.F("min_layer_time", 0),
            // events and objects
            ToolChangeTime = c.F("toolchange_time", 10),
            ColorChangeTime = c.F("color_change_time", 0),
            PauseTime = c.F("pause_time", 0),
            LabelObjects = c.S("gcode_label_objects", "firmware").Trim().ToLowerInvariant(),
            CancelSafeExit = c.B("cancel_safe_exit", true),
            ObjectCOffsets = c.Floats("object_c_offset"),
        };
    }

    public double FilamentDiameter { get; private init; }
    /// <summary>
    /// Recomputed on each access from the diameter. With 1.75 mm it is π·3.0625/4 ≈ 2.405 mm² of
    /// filament cross-section.
    /// </summary>
    public double FilamentArea => Math.PI * FilamentDiameter * FilamentDiameter / 4;
    public double ExtrusionMultiplier { get; private init; }
    /// <summary>mm³/s; 0 = no cap.</summary>
    public double MaxVolumetricSpeed { get; private init; }
    /// <summary>
    /// Also the speed RoleSpeed returns for any role its switch does not name, and the base an
    /// overhang_perimeter_speed percentage is taken of.
    /// </summary>
    public double PerimeterSpeed { get; private init; }
    /// <summary>
    /// Also returned by RoleSpeed for PathRole.Travel, and used as the base and default source of
    /// WipeSpeed.
    /// </summary>
    public double TravelSpeed { get; private init; }
    public double MinPrintSpeed { get; private init; }
    public double RetractLength { get; private init; }
    /// <summary>
    /// Doubles as the deretract speed whenever deretract_speed is 0 or negative.
    /// </summary>
    public double RetractSpeed { get; private init; }
    /// <summary>deretract_speed, or the retract speed where it is 0.</summary>
    public double DeretractSpeed { get; private init; }
    public double RetractRestartExtra { get; private init; }
    /// <summary>Shortest travel that retracts.</summary>
    public double RetractBeforeTravel { get; private init; }
    /// <summary>Share (0..1) of the retraction done before the wipe.</summary>
    public double RetractBeforeWipe { get; private init; }
    public bool RetractWhenChangingLayer { get; private init; }
    public bool FirmwareRetraction { get; private init; }
    public bool Wipe { get; private init; }
    public double WipeDistance { get; private init; }
    /// <summary>
    /// Read with Pct against the travel speed, so it defaults to 0.8 of travel_speed.
    /// </summary>
    public double WipeSpeed { get; private init; }
    public double ZHop { get; private init; }
    public double TravelLift { get; private init; }
    public double TravelLiftReorient { get; private init; }
    /// <summary>fixed: every reorienting travel lifts travel_lift_reorient, and the travel check lifts straight to the safe
    /// height; adaptive: the travel check raises a travel one level a round.</summary>
    public string TravelLiftPolicy { get; private init; } = "";
    /// <summary>Safe travel height above the highest printed point, beside the head's own drop.</summary>
    public double TravelSafeClearance { get; private init; }
    public bool TravelVerify { get; private init; }
    public double TravelVerifyClearance { get; private init; }
    /// <summary>
    /// Read as a float and rounded, so a configured 4.4 gives 4 rounds and 4.5 gives 4 by banker's
    /// rounding.
    /// </summary>
    public int TravelVerifyRounds { get; private init; }
    public double ReorientThresholdDeg { get; private init; }
    public double StartLift { get; private init; }
    public double ParkLift { get; private init; }
    public double StartC { get; private init; }
    public double MaxSegmentLength { get; private init; }
    public double MaxSegmentAngle { get; private init; }
    public bool SphericalAxis { get; private init; }
    /// <summary>
    /// Like MaxCSpeed, a rotary limit in deg/s rather than mm/s.
    /// </summary>
    public double MaxBSpeed { get; private init; }
    public double MaxCSpeed { get; private init; }
    public double VerticalEpsDeg { get; private init; }
    public double AxisSpeedMargin { get; private init; }
    public double AccelMargin { get; private init; }
    /// <summary>X Y Z B C.</summary>
    public double[] Jerk { get; private init; } = [];
    public bool Retime { get; private init; }
    /// <summary>lookahead or junction.</summary>
    public string RetimeMethod { get; private init; } = "";
    /// <summary>
    /// Rounded from a float like TravelVerifyRounds, default 400.
    /// </summary>
    public int RetimeMaxPasses { get; private init; }
    public bool Detune { get; private init; }
    public double DetuneLow { get; private init; }
    public double DetuneHigh { get; private init; }
    public double DetuneMargin { get; private init; }
    /// <summary>
    /// True only when both cooling and slowdown_for_layer_cooling are true. Either key set false
    /// turns the slowdown off.
    /// </summary>
    public bool Cooling { get; private init; }
    public double SlowDownLayerTime { get; private init; }
    public double MinLayerTime { get; private init; }
    public double ToolChangeTime { get; private init; }
    public double ColorChangeTime { get; private init; }
    public double PauseTime { get; private init; }
    /// <summary>
    /// Trimmed and lowercased like TravelLiftPolicy and RetimeMethod, so " Firmware " and
    /// "firmware" read the same. The default is "firmware".
    /// </summary>
    public string LabelObjects { get; private init; } = "";
    public bool CancelSafeExit { get; private init; }
    /// <summary>Table angle per object (object_c_offset); empty = none.</summary>
    public double[] ObjectCOffsets { get; private init; } = [];

    /// <summary>The speed of a path of this role that sets none itself.</summary>
    public double RoleSpeed(PathRole role)
    {
        // Every arm except Wipe, Travel and the default reads the configuration again, so a call
        // costs a lookup each time.
        var c = _c;
        // Roles the switch does not name fall to PerimeterSpeed. Wipe and Travel return the values
        // From already read. GapFill and Thin share gap_fill_speed, Support and WipeTower share
        // support_speed, and Skirt and Brim share skirt_brim_speed. The overhang speed goes
        // through Pct with PerimeterSpeed as its base, so a percentage is taken of the perimeter
        // speed, with 25 as the default.
        return role switch
        {
            PathRole.ExternalPerimeter => c.F("external_perimeter_speed", 40),
            PathRole.OverhangPerimeter => c.Pct("overhang_perimeter_speed", PerimeterSpeed, 25),
            PathRole.GapFill or PathRole.Thin => c.F("gap_fill_speed", 30),
            PathRole.InternalInfill => c.F("infill_speed", 80),
            PathRole.SolidInfill => c.F("solid_infill_speed", 70),
            PathRole.TopSolidInfill => c.F("top_solid_infill_speed", 40),
            PathRole.BottomSolidInfill => c.F("bottom_solid_infill_speed", 50),
            PathRole.Bridge => c.F("bridge_speed", 25),
            PathRole.Ironing => c.F("ironing_speed", 20),
            PathRole.Support or PathRole.WipeTower => c.F("support_speed", 60),
            PathRole.SupportInterface => c.F("support_interface_speed", 40),
            PathRole.Skirt or PathRole.Brim => c.F("skirt_brim_speed", 40),
            PathRole.Wipe => WipeSpeed,
            PathRole.Travel => TravelSpeed,
            _ => PerimeterSpeed,
        };
    }

    /// <summary>A first-layer speed: capped at first_layer_speed (mm/s, or % of the speed).</summary>
    public double FirstLayerSpeed(double speed) => Math.Min(speed, _c.Pct("first_layer_speed", speed, 25));

    /// <summary>Retraction before a tool change, per tool.</summary>
    public double ToolchangeRetract(int tool) => _c.At("retract_length_toolchange", tool, 10);

    /// <summary>Extra length pushed after a tool change, per tool.</summary>
    public double ToolchangeRestartExtra(int tool) => _c.At("retract_restart_extra_toolchange", tool, 0);
}
