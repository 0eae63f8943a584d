/*
 * Builds calibration print jobs. Each job has one or more model objects, per-height value bands,
 * process overrides and reading instructions, and can later become a scene. A request enters
 * through FromSettings, Prepare, CreateScene or Build, which pick a CalibrationKind and call that
 * kind's builder. Each builder turns defaults or user options into a ladder of values with Range,
 * builds meshes from SampleModels or by hand, and records each band through Band or per-object
 * overrides. Firmware commands depend on gcode_flavor. FromSettings can then swap the generated
 * bands for an explicit schedule. Jobs are linked to scenes through a weak table that Attach fills
 * and JobOf reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;
using RALRAVIK.Engine.Config;
using RALRAVIK.Engine.Samples;

namespace RALRAVIK.Engine.Calibration;

/// <summary>Builds printable calibration models and schedules: nozzle temperature tower,
/// flow-rate squares, pressure-advance towers/patterns, retraction towers, max-volumetric-speed
/// walls, overhang ladders and tolerance pegs. Each returns a <see cref="CalibrationJob"/>;
/// the job converts to a runnable <see cref="Scene"/> via its own `ToScene`.</summary>
public static class CalibrationGenerator
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in every G-code command and config
    /// value, whatever the machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Weak table from scene to job: an entry does not keep its scene alive and disappears once the
    /// scene is collected. In this class only Attach adds entries.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Scene, CalibrationJob> Jobs = new();

    /// <summary>Kinds supported by CreateScene, in the canonical order.</summary>
    public static IReadOnlyList<(CalibrationKind Kind, string Key, string Title, string Notes)> Kinds { get; } = new[]
    {
        (CalibrationKind.TemperatureTower, "temperature", "Temperature tower", "10 mm blocks, nozzle temperature stepping down from the filament's upper limit; pick the block with the best overhang, bridge and surface"),
        (CalibrationKind.Flow, "flow", "Flow (extrusion multiplier)", "five 25 mm squares at extrusion multiplier x0.90 .. x1.10; pick the smoothest top without gaps or ridges"),
        (CalibrationKind.PressureAdvance, "pressure_advance", "Pressure advance", "square tube, pressure advance stepped every band; pick the band with sharp corners and no bulge or gap"),
        (CalibrationKind.PressureAdvancePattern, "pressure_advance_pattern", "Pressure advance pattern", "one small corner per value, printed one after another; pick the sharpest corner without gaps"),
        (CalibrationKind.Retraction, "retraction", "Retraction", "two pillars, retraction length stepped every band (firmware retraction); pick the shortest length without strings"),
        (CalibrationKind.MaxVolumetricSpeed, "max_volumetric_speed", "Maximum volumetric speed", "single-wall vase tower, flow rate stepped every band; the first band with gaps or weak walls is too fast"),
        (CalibrationKind.OverhangAngles, "overhang", "Overhang angles", "ladder of overhangs 20-70 deg from vertical; the steepest clean one sets support_threshold_angle"),
        (CalibrationKind.Tolerance, "tolerance", "Tolerance (fit)", "a 10 mm peg and six rings with 0.0-0.5 mm clearance; the tightest ring the peg passes sets xy_hole_compensation"),
    };

    /// <summary>The job attached to a generated calibration scene (null for any other scene).</summary>
    public static CalibrationJob? JobOf(Scene scene)
        => Jobs.TryGetValue(scene, out var j) ? j : null;

    /// <summary>Attaches a job to an existing scene (the GUI does this when it rebuilds a scene from the job).</summary>
    public static void Attach(Scene scene, CalibrationJob job) => Jobs.AddOrUpdate(scene, job);

    /// <summary>Parses a calibration key; accepts aliases ("flow", "temp", "pa", "mvs", ...).</summary>
    public static CalibrationKind Parse(string key)
    {
        // Normalises the key, so "Pressure-Advance" and "pressure advance" both become
        // "pressure_advance".
        var k = key.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        // Matches the exact key, the lower-cased enum name (e.g. "temperaturetower"), or a prefix
        // of at least three characters. The first hit in Kinds order wins, so "pre" resolves to
        // pressure_advance rather than pressure_advance_pattern.
        foreach (var (kind, name, _, _) in Kinds)
            if (k == name || k == kind.ToString().ToLowerInvariant() || (name.StartsWith(k) && k.Length >= 3))
                return kind;
        // These aliases are reached only after the Kinds loop finds no match, e.g. "pa" (too short
        // for prefix matching) or "flow_rate" (longer than the key "flow").
        if (k is "temp" or "temperature_tower") return CalibrationKind.TemperatureTower;
        if (k is "pa" or "linear_advance" or "pressure_advance_tower") return CalibrationKind.PressureAdvance;
        if (k == "pa_pattern") return CalibrationKind.PressureAdvancePattern;
        if (k == "flow_rate") return CalibrationKind.Flow;
        if (k == "retraction_tower") return CalibrationKind.Retraction;
        if (k == "overhang_test") return CalibrationKind.OverhangAngles;
        if (k == "tolerance_test") return CalibrationKind.Tolerance;
        if (k == "mvs" || k == "volumetric") return CalibrationKind.MaxVolumetricSpeed;
        // Unknown keys fail loudly with the list of accepted keys, and no job is built.
        throw new ArgumentException($"unknown calibration '{key}'. Kinds: " + string.Join(", ", Kinds.Select(x => x.Key)));
    }

    /// <summary>
    /// Builds a calibration job from the active config (the "calibration_mode" setting),
    /// or null when no test is selected. A consistent calibration_start / calibration_end /
    /// calibration_step range replaces the kind's defaults, except for the temperature tower while
    /// calibration_use_filament_range is on; calibration_band_height sets the band height when positive.
    /// An explicit "calibration_schedule" is applied on top.
    /// </summary>
    public static CalibrationJob? FromSettings(ConfigSet effective)
    {
        // The mode values accepted here are the settings names (e.g. "flow_rate",
        // "overhang_test"), not the Kinds keys. "none" and any unrecognised value give null.
        var mode = Cfg.S(effective, "calibration_mode", "none").Trim().ToLowerInvariant();
        CalibrationKind? kind = mode switch
        {
            "temperature_tower" => CalibrationKind.TemperatureTower,
            "flow_rate" => CalibrationKind.Flow,
            "pressure_advance_tower" => CalibrationKind.PressureAdvance,
            "pressure_advance_pattern" => CalibrationKind.PressureAdvancePattern,
            "retraction_tower" => CalibrationKind.Retraction,
            "max_volumetric_speed" => CalibrationKind.MaxVolumetricSpeed,
            "overhang_test" => CalibrationKind.OverhangAngles,
            "tolerance_test" => CalibrationKind.Tolerance,
            _ => null,
        };
        if (kind is null) return null;

        double startV = Cfg.F(effective, "calibration_start", 0);
        double endV = Cfg.F(effective, "calibration_end", 0);
        double stepV = Cfg.F(effective, "calibration_step", 0);
        // The user range is used only when the step is nonzero and its sign agrees with the
        // direction from start to end. Start 0, end 0.1, step 0.02 gives 0.1·0.02 ≥ 0, so it is
        // used. Start 0.1, end 0, step 0.02 gives a negative product, so the defaults apply. The
        // all-zero defaults fail on step 0.
        bool useUserRange = stepV != 0 && (endV - startV) * stepV >= 0;
        bool boundedRange = Cfg.B(effective, "calibration_use_filament_range", true);
        // With calibration_use_filament_range on (its default), the temperature tower ignores the
        // user range and walks the filament's nozzle temperature limits instead.
        if (kind == CalibrationKind.TemperatureTower && boundedRange) useUserRange = false;
        double band = Cfg.F(effective, "calibration_band_height", 0);
        // The band height is passed in both branches, so it applies even when the value range
        // falls back to defaults.
        double? bandHeight = band > 0 ? band : null;
        var job = Build(kind.Value, effective, useUserRange
            ? new CalibrationOptions(startV, endV, stepV != 0 ? stepV : null, band > 0 ? band : null)
            : new CalibrationOptions(null, null, null, bandHeight));

        // Runs after Build, so an explicit schedule replaces the bands the builder generated.
        ApplyExplicitSchedule(job, effective);
        return job;
    }

    /// <summary>
    /// Replaces the per-band overrides of the generated objects with the ranges of the explicit
    /// "calibration_schedule" setting, adding the matching temperature, pressure advance and
    /// retraction commands at the start of each range.
    /// </summary>
    static void ApplyExplicitSchedule(CalibrationJob job, ConfigSet effective)
    {
        // An empty schedule, or a job without objects, keeps the generated bands.
        var spec = Cfg.S(effective, "calibration_schedule", "").Trim();
        if (spec.Length == 0 || job.Objects.Count == 0) return;
        // Looks up the schedule planner by assembly-qualified name without throwing. If the type
        // or its LayerRanges(ConfigSet, double) overload cannot be found, the method returns and
        // the generated bands stay.
        var plan = System.Type.GetType("RALRAVIK.Settings.CalibrationPlan, RALRAVIK.Settings", throwOnError: false);
        var method = plan?.GetMethod("LayerRanges", new[] { typeof(ConfigSet), typeof(double) });
        if (method == null) return; // RALRAVIK.Settings not loaded (standalone engine use): keep the defaults
        string flavor = Cfg.S(effective, "gcode_flavor", "reprapfirmware").Trim().ToLowerInvariant();
        foreach (var obj in job.Objects)
        {
            // The top Z of the object's world-space mesh is the height passed to LayerRanges.
            double modelZ = obj.WorldMesh().Bounds().Max.Z;
            // The result must be exactly a list of (Z0, Z1, Config) tuples with at least one
            // entry. Otherwise this object keeps its generated bands.
            if (method.Invoke(null, new object[] { effective, modelZ }) is not List<(double Z0, double Z1, ConfigSet Config)> ranges
                || ranges.Count == 0)
                continue;
            // Generated bands and their commands are dropped before the schedule goes in. Events
            // are recognised by the "calibration:" marker that every command built in this class
            // carries, so G-code events without that marker stay.
            obj.LayerRangeOverrides.Clear();
            obj.LayerEvents.RemoveAll(ev => ev.Kind == LayerEventKind.GcodeEvent && ev.Text.Contains("calibration:"));
            foreach (var (z0, z1, sc) in ranges)
            {
                obj.LayerRangeOverrides.Add((z0, z1, sc));
                // The temperature value is inserted as the raw string. As in Band, no M104 is
                // added at z 0; the commands for pressure advance and retraction below are added
                // even at z 0.
                if (z0 > 0 && sc.Values.TryGetValue("temperature", out var t))
                    obj.LayerEvents.Add(new LayerEvent(z0, LayerEventKind.GcodeEvent, 0, "M104 S" + t + " ; calibration: schedule"));
                // Values that do not parse as invariant-culture numbers still become overrides,
                // but add no firmware command.
                if (sc.Values.TryGetValue("pressure_advance", out var pa) && double.TryParse(pa, NumberStyles.Float, Inv, out var pav))
                    obj.LayerEvents.Add(new LayerEvent(z0, LayerEventKind.GcodeEvent, 0, PaCommand(flavor, pav)));
                if (sc.Values.TryGetValue("retract_length", out var rl) && double.TryParse(rl, NumberStyles.Float, Inv, out var rv))
                    obj.LayerEvents.Add(new LayerEvent(z0, LayerEventKind.GcodeEvent, 0, RetractCommand(flavor, rv)));
            }
        }
        // Once the planner method exists, the steps are replaced by one summary step for object 0
        // with a zero range, even if every object was skipped above.
        job.Steps.Clear();
        job.Steps.Add(new CalibrationStep("calibration_schedule: " + spec, 0, 0, 0, new Dictionary<string, string>()));
    }

    /// <summary>
    /// Builds the calibration scene selected by the scene's effective settings, keeping its extruder
    /// filaments and name. When no calibration is selected the scene is returned unchanged and
    /// <paramref name="job"/> is the job already attached to it (if any).
    /// </summary>
    public static Scene Prepare(Scene scene, out CalibrationJob? job)
    {
        // Reads the scene's effective settings (null argument) to decide whether a calibration is
        // selected.
        job = FromSettings(scene.Effective(null));
        // With no calibration selected, the same scene instance is returned and the job comes only
        // from the weak table.
        if (job is null) { job = JobOf(scene); return scene; }
        var s = job.ToScene(scene.Printer, scene.Filament, scene.Process);
        // The rebuilt scene takes over the original extruder filament list and name. Settings come
        // from the same printer, filament and process.
        s.ExtruderFilaments.AddRange(scene.ExtruderFilaments); s.Name = scene.Name;
        return s;
    }

    /// <summary>Generates one object plus a schedule so each band gets a different value.</summary>
    public static CalibrationJob Build(string key, ConfigSet effective, CalibrationOptions? o = null)
        => Build(Parse(key), effective, o);

    /// <summary>
    /// Builds the job for a named kind with explicit options and converts it to a scene. Unlike
    /// Prepare, it applies no calibration_schedule and does not copy the template's name.
    /// </summary>
    public static Scene CreateScene(string key, Scene template, CalibrationOptions options, out CalibrationJob job)
    {
        job = Build(Parse(key), template.Effective(null), options);
        var scene = job.ToScene(template.Printer, template.Filament, template.Process);
        scene.ExtruderFilaments.AddRange(template.ExtruderFilaments);
        return scene;
    }

    /// <summary>Generates one object plus a schedule so each band gets a different value.</summary>
    public static CalibrationJob Build(CalibrationKind kind, ConfigSet effective, CalibrationOptions? o = null)
    {
        // A null options record means every field is null, so each builder uses its own default
        // start, end, step and band height.
        o ??= new CalibrationOptions(null, null, null, null);
        // The flavour is needed only by builders that emit firmware commands. The default
        // "reprapfirmware" falls to the M572 and M207 branches.
        string flavor = Cfg.S(effective, "gcode_flavor", "reprapfirmware").Trim().ToLowerInvariant();
        return kind switch
        {
            CalibrationKind.TemperatureTower => Temperature(effective, o),
            CalibrationKind.Flow => Flow(effective, o),
            CalibrationKind.PressureAdvance => PressureAdvance(effective, o, flavor),
            CalibrationKind.PressureAdvancePattern => PressureAdvancePattern(effective, o, flavor),
            CalibrationKind.Retraction => Retraction(effective, o, flavor),
            CalibrationKind.MaxVolumetricSpeed => Volumetric(effective, o),
            CalibrationKind.OverhangAngles => Overhangs(o),
            CalibrationKind.Tolerance => Tolerance(o),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    // ------------------------------------------------------------------ shared helpers

    private static string F(double v, string fmt = "0.###") => v.ToString(fmt, Inv);

    /// <summary>Start/step/count for a calibration ladder; falls back to two defaults when the user hasn't given one.</summary>
    private static List<double> Range(CalibrationOptions o, double defA, double defB, double defStep)
    {
        // A user step of null or 0 falls back to the kind's default step. Its sign is kept here
        // only to pick the direction when start or end is missing.
        double step;
        if (o.Step is { } st && st != 0)
            step = st;
        else
            step = defStep;

        // Default fallback when no start/end supplied: walk between defA and defB using step's sign.
        double a = Math.Min(defA, defB), b = Math.Max(defA, defB);
        double start, end;
        // When both start and end are given, they are used as is. The direction then comes from
        // their order, not from the step's sign, because the step is made absolute below.
        if (o.Start is { } cs && o.End is { } ce)
        {
            start = cs;
            end = ce;
        }
        else if (o.Start is { } sa)
        {
            // Given only a start, the end is the default bound in the step's direction, but never
            // behind the start. Temperature defaults (230, 190, step -5) with start 220 give end
            // min(190, 220) = 190, so 220 down to 190.
            start = sa;
            end = step > 0 ? Math.Max(b, start) : Math.Min(a, start);
        }
        else if (o.End is { } ee)
        {
            // Given only an end, the start is the default bound on the opposite side, clamped so
            // it never passes the end.
            end = ee;
            start = step > 0 ? Math.Min(a, end) : Math.Max(b, end);
        }
        else if (step > 0) { start = a; end = b; }
        else { start = b; end = a; }

        // The step goes in as a magnitude because Range(a, b, step) derives the direction from a
        // and b.
        return Range(start, end, Math.Abs(step));
    }

    /// <summary>
    /// Walks from a towards b, b included within 1e-9, rounded to 6 decimals, with at most 200
    /// values and a step of 1 when it is not positive. The first value is always a, so the list is
    /// never empty, which the builders rely on when they read [0] and [^1]. For a=0, b=0.08, step
    /// 0.01 it gives nine values; the tolerance keeps a final value like 0.08000000000000002.
    /// </summary>
    private static List<double> Range(double a, double b, double step)
    {
        var list = new List<double>();
        if (step <= 0) step = 1;
        int dir = b >= a ? 1 : -1;
        step = Math.Abs(step) * dir;
        for (int i = 0; i < 200; i++)
        {
            double v = a + i * step;
            if ((dir > 0 && v > b + 1e-9) || (dir < 0 && v < b - 1e-9)) break;
            list.Add(Math.Round(v, 6));
        }
        return list;
    }

    /// <summary>
    /// One object with one volume holding the mesh. Its source path carries the "calibration:"
    /// prefix and the given name.
    /// </summary>
    private static ModelObject Obj(string name, TriangleMesh m) => new()
    {
        Name = name,
        SourcePath = "calibration:" + name,
        Volumes = { new ModelVolume { Name = name, Mesh = m } },
    };

    /// <summary>Assigns a per-height-band config to an object: the overrides apply over [z0,z1]; the optional G-code runs where the band starts.</summary>
    private static void Band(CalibrationJob job, int obj, string label, double z0, double z1,
        Dictionary<string, string> settings, string? gcode)
    {
        // Copies the band settings into a new ConfigSet named "title: label" and adds it as a
        // layer-range override over [z0, z1]. The command is added only for bands above z 0, so
        // the first value at the bed has to come from ProcessOverrides or a separate event. The
        // same dictionary is also recorded as a step for the reading instructions.
        var m = job.Objects[obj];
        var sc = new ConfigSet(job.Title + ": " + label);
        foreach (var (k, v) in settings) sc.Values[k] = v;
        m.LayerRangeOverrides.Add((z0, z1, sc));
        if (gcode != null && z0 > 0)
            m.LayerEvents.Add(new LayerEvent(z0, LayerEventKind.GcodeEvent, 0, gcode));
        job.Steps.Add(new CalibrationStep(label, obj, z0, z1, settings));
    }

    // ------------------------------------------------------------------ temperature tower

    private static CalibrationJob Temperature(ConfigSet e, CalibrationOptions o)
    {
        // Bottom block at the upper temperature, then stepping down.
        var temps = Range(o,
            Cfg.F(e, "nozzle_temperature_range_high", 230),
            Cfg.F(e, "nozzle_temperature_range_low", 190),
            -5);
        // The tower is capped at 12 blocks. The defaults 230 down to 190 in 5 °C steps give 9
        // blocks, 1 + 9·10 = 91 mm tall.
        if (temps.Count > 12) temps = temps.Take(12).ToList();
        double band = o.BandHeight ?? 10;

        var job = new CalibrationJob
        {
            Kind = CalibrationKind.TemperatureTower,
            Title = "Temperature tower",
            HowToRead = $"Blocks from the bottom: {string.Join(", ", temps.Select(t => F(t) + " °C"))}. " +
                "Pick the lowest block with clean 45° overhangs, a flat bridge and good layer bonding; set 'temperature' to it.",
        };
        // A 34 × 14 × 1 mm base plate under the blocks, which then stack from z 1, each one band
        // tall.
        var m = Samples.SampleModels.Box(new Vec3(-17, -7, 0), new Vec3(17, 7, 1));
        for (int i = 0; i < temps.Count; i++) m = Samples.SampleModels.Combine(m, TowerBlock(1 + i * band, band));
        job.Objects.Add(Obj("temperature tower", m));
        // The bottom band starts at z 0 and gets no M104 from Band, so the first temperature is
        // set for the whole process, including the first layer.
        double first = temps[0];
        job.ProcessOverrides["temperature"] = F(first);
        job.ProcessOverrides["first_layer_temperature"] = F(first);
        for (int i = 0; i < temps.Count; i++)
        {
            // Band i covers [1 + i·band, 1 + (i+1)·band], and the first band is widened down to z
            // 0 to include the plate. The M104 value is printed without decimals.
            double z0 = i == 0 ? 0 : 1 + i * band;
            double z1 = 1 + (i + 1) * band;
            string t = F(temps[i]);
            Band(job, 0, t + " °C", z0, z1,
                new() { ["temperature"] = t },
                $"M104 S{F(temps[i], "0")} ; calibration: temperature tower block {i + 1}");
        }
        return job;
    }

    /// <summary>One tower block from z0 to z0+h, extruded 10 mm deep: a bridged opening, a 45 deg overhang and an overhanging shelf.</summary>
    private static TriangleMesh TowerBlock(double z0, double h)
    {
        // Profile in XZ, extruded 10 mm by ExtrudeXZ. Legs at x -10..-4 and 4..10 leave an 8 mm
        // bridged opening under a 2 mm deck. The right side rises straight to 0.4h, then leans out
        // by 0.6h over 0.6h of height, which is a 45° overhang. A 6 mm shelf, 1.5 mm thick, sticks
        // out to x -16. With h = 10 the block spans x -16..16, inside the plate.
        var pad = Samples.SampleModels.ExtrudeXZ(new List<Vec2>
        {
            new(-10, 0), new(-4, 0), new(-4, h - 2), new(4, h - 2), new(4, 0), new(10, 0),
            new(10, h * 0.4), new(10 + h * 0.6, h), new(-16, h), new(-16, h - 1.5), new(-10, h - 1.5),
        }, 10);
        return pad.Transformed(Transform3.Translation(new Vec3(0, 0, z0)));
    }

    // ------------------------------------------------------------------ flow (per-object extrusion multiplier)

    private static CalibrationJob Flow(ConfigSet e, CalibrationOptions o)
    {
        // Factors scale the current multiplier. With defaults (0.90..1.10, step 0.05) a base of
        // 0.95 gives 0.855, 0.9025, 0.95, 0.9975, 1.045.
        double baseEm = Cfg.F(e, "extrusion_multiplier", 1.0);
        var factors = Range(o, 0.90, 1.10, 0.05);
        var job = new CalibrationJob
        {
            Kind = CalibrationKind.Flow,
            Title = "Flow",
            HowToRead = "Squares (left to right, front to back): extrusion multiplier " +
                string.Join(", ", factors.Select(f => F(baseEm * f, "0.000"))) +
                ". Pick the smoothest top - no gaps between lines, no ridges; set 'extrusion_multiplier' to it.",
        };
        foreach (var f in factors)
        {
            // Each factor is its own 25 × 25 × 4 mm square with a per-object extrusion_multiplier.
            // Its step spans z 0..4, the square's height.
            var m = Obj("flow x" + F(f, "0.00"), Samples.SampleModels.Box(new Vec3(-12.5, -12.5, 0), new Vec3(12.5, 12.5, 4)));
            m.Overrides.Set("extrusion_multiplier", F(baseEm * f, "0.0000"));
            job.Objects.Add(m);
            job.Steps.Add(new CalibrationStep("x" + F(f, "0.00"), job.Objects.Count - 1, 0, 4,
                new Dictionary<string, string> { ["extrusion_multiplier"] = F(baseEm * f, "0.0000") }));
        }
        // Five top layers and no ironing leave a top surface whose quality shows the multiplier.
        job.ProcessOverrides["top_solid_layers"] = "5";
        job.ProcessOverrides["ironing_type"] = "no_ironing";
        return job;
    }

    // ------------------------------------------------------------------ pressure advance tower

    /// <summary>Square tube with the pressure advance stepped every band.</summary>
    private static CalibrationJob PressureAdvance(ConfigSet e, CalibrationOptions o, string flavor)
    {
        // Defaults 0..0.08 in steps of 0.01 give nine values. With the default 4 mm band the tube
        // is 36 mm tall, one band per value.
        var vals = Range(o, 0, 0.08, 0.01);
        double band = o.BandHeight ?? 4;
        var job = new CalibrationJob
        {
            Kind = CalibrationKind.PressureAdvance,
            Title = "Pressure advance",
            HowToRead = $"Bands of {F(band)} mm from the bottom: pressure advance {string.Join(", ", vals.Select(v => F(v, "0.000")))} s. Pick the band whose corners are sharp with no bulge (too low) or gap (too high); set 'pressure_advance'.",
        };
        double height = vals.Count * band;
        // A 40 mm square tube with 1.6 mm walls, built by SquareTube.
        job.Objects.Add(Obj("pressure advance tower", SquareTube(40, 1.6, height)));
        job.ProcessOverrides["enable_pressure_advance"] = "1";
        // Both perimeter speeds are set to 80, no infill and no top layers, so each band prints
        // its walls and corners the same way.
        job.ProcessOverrides["external_perimeter_speed"] = "80";
        job.ProcessOverrides["perimeter_speed"] = "80";
        job.ProcessOverrides["fill_density"] = "0";
        job.ProcessOverrides["top_solid_layers"] = "0";
        job.ProcessOverrides["bottom_solid_layers"] = "3";
        for (int i = 0; i < vals.Count; i++)
        {
            // Bands start at z 0. Band gives the first one no command, which is why the
            // process-wide pressure_advance below is set to the first value.
            Band(job, 0, F(vals[i], "0.000") + " s", i * band, (i + 1) * band,
                new() { ["pressure_advance"] = F(vals[i], "0.0000") },
                PaCommand(flavor, vals[i]));
        }
        job.ProcessOverrides["pressure_advance"] = F(vals[0], "0.0000");
        return job;
    }

    /// <summary>One small L-shaped corner per value, printed object by object, each starting with its own pressure advance command.</summary>
    private static CalibrationJob PressureAdvancePattern(ConfigSet e, CalibrationOptions o, string flavor)
    {
        // Same default ladder as the tower, but each value gets its own object instead of a height
        // band.
        var vals = Range(o, 0, 0.08, 0.01);
        var job = new CalibrationJob
        {
            Kind = CalibrationKind.PressureAdvancePattern,
            Title = "Pressure advance pattern",
            ArrangeGap = 26.0,
            HowToRead = "Corners left to right, front to back: pressure advance " + string.Join(", ", vals.Select(v => F(v, "0.000"))) +
                " s. Pick the corner that is sharp with even lines on both legs; set 'pressure_advance'.",
        };
        foreach (var v in vals)
        {
            // An L-shaped corner, 1 mm tall, with two 20 mm legs 1.6 mm wide.
            var corner = Samples.SampleModels.Combine(
                Samples.SampleModels.Box(new Vec3(-10, -10, 0), new Vec3(10, -8.4, 1)),
                Samples.SampleModels.Box(new Vec3(-10, -8.4, 0), new Vec3(-8.4, 10, 1)));
            var m = Obj("PA " + F(v, "0.000"), corner);
            m.Overrides.Set("pressure_advance", F(v, "0.0000"));
            // Each object carries its own command at z 0, added directly because Band skips z 0.
            // With print_sequence by_object, each corner is printed whole after its own command.
            m.LayerEvents.Add(new LayerEvent(0, LayerEventKind.GcodeEvent, 0, PaCommand(flavor, v)));
            job.Objects.Add(m);
            job.Steps.Add(new CalibrationStep(F(v, "0.000") + " s", job.Objects.Count - 1, 0, 1,
                new Dictionary<string, string> { ["pressure_advance"] = F(v, "0.0000") }));
        }
        job.ProcessOverrides["print_sequence"] = "by_object";
        job.ProcessOverrides["enable_pressure_advance"] = "1";
        job.ProcessOverrides["skirt_loops"] = "0";
        job.ProcessOverrides["external_perimeter_speed"] = "80";
        job.ProcessOverrides["perimeter_speed"] = "80";
        return job;
    }

    /// <summary>Pressure advance command for the firmware flavour: Marlin M900, Klipper SET_PRESSURE_ADVANCE, otherwise M572 D0.</summary>
    public static string PaCommand(string flavor, double pa) => flavor switch
    {
        "marlin2" or "marlin" => $"M900 K{F(pa, "0.0000")} ; calibration: pressure advance",
        "klipper" => $"SET_PRESSURE_ADVANCE ADVANCE={F(pa, "0.0000")} ; calibration: pressure advance",
        _ => $"M572 D0 S{F(pa, "0.0000")} ; calibration: pressure advance",
    };

    // ------------------------------------------------------------------ retraction tower

    private static CalibrationJob Retraction(ConfigSet e, CalibrationOptions o, string flavor)
    {
        // Defaults 0.2..2 in steps of 0.2 give ten lengths; the last, 2.0000000000000004, passes
        // through Range's tolerance. With 4 mm bands the pillars reach z 41.
        var vals = Range(o, 0.2, 2, 0.2);
        double band = o.BandHeight ?? 4;
        var job = new CalibrationJob
        {
            Kind = CalibrationKind.Retraction,
            Title = "Retraction",
            HowToRead = $"Bands of {F(band)} mm from the bottom: retraction {string.Join(", ", vals.Select(v => F(v, "0.0")))} mm. Pick the shortest band without strings between the pillars; set 'retract_length'.",
        };
        // Two pillars on a shared 1 mm base plate.
        double topZ = vals.Count * band + 1;
        // A 50 × 10 × 1 mm plate with two radius-3 pillars at x ±20, rising from the plate top to
        // topZ.
        var m = Samples.SampleModels.Combine(
            Samples.SampleModels.Box(new Vec3(-25, -5, 0), new Vec3(25, 5, 1)),
            Samples.SampleModels.Combine(
                Samples.SampleModels.Cylinder(new Vec3(-20, 0, 1), new Vec3(-20, 0, topZ), 3, 32),
                Samples.SampleModels.Cylinder(new Vec3(20, 0, 1), new Vec3(20, 0, topZ), 3, 32)));
        job.Objects.Add(Obj("retraction pillars", m));
        // Firmware retraction is switched on so the M207 / SET_RETRACTION commands change the
        // retraction length used in the print.
        job.ProcessOverrides["use_firmware_retraction"] = "1";
        for (int i = 0; i < vals.Count; i++)
        {
            // Bands are offset by the 1 mm plate, so even the first band starts above z 0 and Band
            // emits its command there.
            Band(job, 0, F(vals[i], "0.0") + " mm", 1 + i * band, 1 + (i + 1) * band,
                new() { ["retract_length"] = F(vals[i], "0.00") },
                RetractCommand(flavor, vals[i]));
        }
        job.ProcessOverrides["retract_length"] = F(vals[0], "0.00");
        // An extra command at z 0 sets the first length for the plate layers below the first band.
        job.Objects[0].LayerEvents.Add(new LayerEvent(0, LayerEventKind.GcodeEvent, 0, RetractCommand(flavor, vals[0])));
        return job;
    }

    /// <summary>Firmware retraction length command: Klipper SET_RETRACTION, otherwise M207.</summary>
    public static string RetractCommand(string flavor, double len) => flavor switch
    {
        "klipper" => $"SET_RETRACTION RETRACT_LENGTH={F(len, "0.00")} ; calibration: retraction",
        _ => $"M207 S{F(len, "0.00")} ; calibration: firmware retraction length",
    };

    // ------------------------------------------------------------------ max volumetric speed tower

    private static CalibrationJob Volumetric(ConfigSet e, CalibrationOptions o)
    {
        // Defaults 5..30 in steps of 2 give 5, 7, …, 29; 31 overshoots and stops the walk. That is
        // 13 bands, 65 mm tall at the default 5 mm.
        var vals = Range(o, 5, 30, 2);
        double band = o.BandHeight ?? 5;
        double lw = Cfg.Width(e, "perimeter_line_width", Cfg.F(e, "nozzle_diameter", 0.4), 0.45);
        double lh = Cfg.F(e, "layer_height", 0.2);
        // Cross-section of one line: a lw × lh rectangle with its corners rounded off, lw·lh −
        // lh²(1 − π/4). For lw 0.45 and lh 0.2 that is 0.0814 mm², so 5 mm³/s means about 61.4
        // mm/s.
        double flowPerSpeed = (lw - lh * (1 - Math.PI / 4)) * lh; // mm2, rectangle minus the round ends
        var job = new CalibrationJob
        {
            Kind = CalibrationKind.MaxVolumetricSpeed,
            Title = "Max volumetric speed",
            HowToRead = $"Bands of {F(band)} mm from the bottom: {string.Join(", ", vals.Select(f => F(f) + " mm³/s"))} (wall speed = flow / {F(flowPerSpeed, "0.000")} mm²). The first band with gaps, thin or weak walls is too fast; set 'filament_max_volumetric_speed' ~10 % below the last good one.",
        };
        double topZ = vals.Count * band;
        var m = Obj("volumetric tower", Samples.SampleModels.Box(new Vec3(-15, -15, 0), new Vec3(15, 15, topZ)));
        job.Objects.Add(m);
        // Vase mode with one perimeter and no infill or top gives a single-wall tower, so each
        // band's speed is set only by the wall overrides.
        job.ProcessOverrides["spiral_mode"] = "1";
        job.ProcessOverrides["perimeters"] = "1";
        job.ProcessOverrides["fill_density"] = "0";
        job.ProcessOverrides["top_solid_layers"] = "0";
        job.ProcessOverrides["bottom_solid_layers"] = "1";
        // Speed limits are lifted so that no band is clamped. The filament limit becomes 1.5× the
        // highest flow (29 → 43.5), and the print-speed cap is 10 % above the fastest band,
        // rounded up (29 / 0.0814 · 1.1 → 392 mm/s).
        job.ProcessOverrides["max_volumetric_speed"] = "0";
        double maxF = vals[^1];
        job.ProcessOverrides["filament_max_volumetric_speed"] = F(maxF * 1.5, "0.###");
        job.ProcessOverrides["max_print_speed"] = F(Math.Ceiling(maxF / flowPerSpeed * 1.1), "0.###");
        job.ProcessOverrides["slowdown_for_layer_cooling"] = "0";
        for (int i = 0; i < vals.Count; i++)
        {
            // Band speed = flow ÷ cross-section. It goes into both perimeter speeds with no
            // command, and WallSpeeds keeps the same range with the speed rounded to 0.1.
            string spd = F(vals[i] / flowPerSpeed, "0.0");
            Band(job, 0, F(vals[i]) + " mm³/s", i * band, (i + 1) * band,
                new() { ["external_perimeter_speed"] = spd, ["perimeter_speed"] = spd },
                null);
            job.WallSpeeds.Add((i * band, (i + 1) * band, Math.Round(vals[i] / flowPerSpeed, 1)));
        }
        return job;
    }

    // ------------------------------------------------------------------ overhangs and tolerance

    private static CalibrationJob Overhangs(CalibrationOptions o)
    {
        // Defaults give six angles, 20 to 70 in steps of 10.
        var angles = Range(o, 20, 70, 10);
        var job = new CalibrationJob
        {
            Kind = CalibrationKind.OverhangAngles,
            Title = "Overhang angles",
            HowToRead = $"Ramps from the bottom lean {string.Join(", ", angles.Select(a => F(a) + "°"))} from vertical. The steepest ramp with a clean underside is your limit; set 'support_threshold_angle' to it (planar printing).",
        };
        // Profile starts with a 10 mm foot, 3 mm tall. Each ramp rises 3 mm while reaching out by
        // 3·tan(angle), so the angle is measured from vertical: 20° gives 1.09 mm and 70° gives
        // 8.24 mm. A 1.5 mm vertical step follows each ramp. Six ramps reach z 30, and the last
        // point closes the left side at x 0. The profile is extruded 15 mm.
        var pts = new List<Vec2> { new(0, 0), new(10, 0), new(10, 3) };
        double x = 10, z = 3;
        foreach (var a in angles)
        {
            double rise = 3.0;
            double dx = rise * Math.Tan(a * Math.PI / 180.0);
            x += dx;
            z += rise;
            pts.Add(new Vec2(x, z));
            z += 1.5;
            pts.Add(new Vec2(x, z));
        }
        pts.Add(new Vec2(0, z));
        job.Objects.Add(Obj("overhang ladder", Samples.SampleModels.ExtrudeXZ(pts, 15)));
        // Supports are turned off so every ramp prints unsupported.
        job.ProcessOverrides["enable_support"] = "0";
        return job;
    }

    private static CalibrationJob Tolerance(CalibrationOptions o)
    {
        // Defaults give six clearances, 0.0 to 0.5 in steps of 0.1.
        var gaps = Range(o, 0.0, 0.5, 0.1);
        var job = new CalibrationJob
        {
            Kind = CalibrationKind.Tolerance,
            Title = "Tolerance",
            HowToRead = $"Rings with radial clearance {string.Join(", ", gaps.Select(g => F(g, "0.0") + " mm"))} around the 10 mm peg. The tightest ring the peg slides through is your fit clearance; holes printing too small by that much: set 'xy_hole_compensation' to + half of it.",
        };
        // A peg of radius 5 mm (10 mm across), 12 mm tall, with 96 segments.
        job.Objects.Add(Obj("peg 10 mm", Samples.SampleModels.Cylinder(new Vec3(0, 0, 0), new Vec3(0, 0, 12), 5, 96)));
        foreach (var g in gaps)
        {
            // Each ring is a revolved 3 mm wide, 5 mm tall profile whose inner radius is the peg
            // radius plus the clearance: +0.2 gives 5.2 to 8.2 mm. Each ring is its own object.
            double r = 5 + g;
            job.Objects.Add(Obj("ring +" + F(g, "0.0"), Samples.SampleModels.Revolve2(
                new (double, double)[] { (r, 0), (r + 3, 0), (r + 3, 5), (r, 5) }, 96)));
        }
        return job;
    }

    /// <summary>
    /// Builds a closed square tube by hand: side a, wall t, height h. For 40 and 1.6 the outer
    /// half-width is 20 and the inner 18.4. It has 16 vertices and 32 triangles: outer walls, inner
    /// walls, and the top and bottom rings between them.
    /// </summary>
    private static TriangleMesh SquareTube(double a, double t, double h)
    {
        var m = new TriangleMesh();
        double outer = a / 2, inner = a / 2 - t;
        var or = new[] { new Vec2(-outer, -outer), new Vec2(outer, -outer), new Vec2(outer, outer), new Vec2(-outer, outer) };
        var ir = new[] { new Vec2(-inner, -inner), new Vec2(inner, -inner), new Vec2(inner, inner), new Vec2(-inner, inner) };
        // Appends a vertex at the given height and returns its index, so the four corner arrays
        // below refer to positions in the mesh's vertex list.
        int Add(Vec2 p, double z) { m.Vertices.Add(new Vec3(p.X, p.Y, z)); return m.Vertices.Count - 1; }
        int[] outerBottom = or.Select(p => Add(p, 0)).ToArray();
        int[] outerTop = or.Select(p => Add(p, h)).ToArray();
        int[] innerBottom = ir.Select(p => Add(p, 0)).ToArray();
        int[] innerTop = ir.Select(p => Add(p, h)).ToArray();
        for (int i = 0; i < 4; i++)
        {
            // The modulo wraps corner 3 back to 0, closing each loop of four sides.
            int j = (i + 1) % 4;
            m.Triangles.Add((outerBottom[i], outerBottom[j], outerTop[j])); m.Triangles.Add((outerBottom[i], outerTop[j], outerTop[i]));
            // The inner walls list their vertices in the opposite order to the outer walls, so
            // their faces point the other way, into the hole.
            m.Triangles.Add((innerBottom[i], innerTop[j], innerBottom[j])); m.Triangles.Add((innerBottom[i], innerTop[i], innerTop[j]));
            m.Triangles.Add((outerTop[i], outerTop[j], innerTop[j])); m.Triangles.Add((outerTop[i], innerTop[j], innerTop[i]));
            m.Triangles.Add((outerBottom[i], innerBottom[j], outerBottom[j])); m.Triangles.Add((outerBottom[i], innerBottom[i], innerBottom[j]));
        }
        return m;
    }
}
