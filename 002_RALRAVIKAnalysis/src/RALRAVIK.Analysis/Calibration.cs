using System.Globalization;
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>What a calibration measurement resolves to: the setting to keep, the values measured and the config edit that applies it.</summary>
public sealed record CalibrationResult(
    string Key,
    double Value,
    string Unit,
    double TestedValue,
    IReadOnlyDictionary<string, string> Apply,
    string Explanation,
    IReadOnlyList<string> Warnings);

public static class Calibration
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Rounds to 6 decimals and formats invariantly, so config values always use a dot separator
    /// and carry no float noise.
    /// </summary>
    static string Num(double v) => Math.Round(v, 6).ToString("R", Inv);

    // ---------- which setting a mode calibrates ----------

    /// <summary>The setting a calibration mode measures, or null for modes that don't have one.</summary>
    public static string? KeyFor(string mode) => mode switch
    {
        "temperature_tower" => "temperature",
        "flow_rate" => "extrusion_multiplier",
        "pressure_advance_tower" or "pressure_advance_pattern" => "pressure_advance",
        "retraction_tower" => "retract_length",
        "max_volumetric_speed" => "filament_max_volumetric_speed",
        _ => null,
    };

    // ---------- the tested values ----------

    /// <summary>The value every band/object carries, in print order.</summary>
    public static IReadOnlyList<double> Values(ConfigSet s, string? mode = null)
    {
        mode ??= Cfg.Str(s, "calibration_mode", "none");
        if (KeyFor(mode) is null) return Array.Empty<double>();
        var start = Cfg.Float(s, "calibration_start", double.NaN);
        var end = Cfg.Float(s, "calibration_end", double.NaN);
        var step = Cfg.Float(s, "calibration_step", 0);
        // On a temperature tower the filament range replaces start/end, and the step is forced
        // negative (5 when unset) so bands run from hottest to coolest.
        if (mode == "temperature_tower" && Cfg.Bool(s, "calibration_use_filament_range", true))
        {
            // the filament's printable temperatures by default, hottest first
            start = Cfg.Float(s, "nozzle_temperature_range_high", start);
            end = Cfg.Float(s, "nozzle_temperature_range_low", end);
            step = -Math.Abs(step == 0 ? 5 : step);
        }
        // Rejects a zero step, a step pointing away from end, and a missing start or end (their
        // NaN default).
        if (step == 0 || (end - start) * step < 0 || double.IsNaN(start + end + step)) return Array.Empty<double>();
        // Example: 250 to 200 by -5 gives floor(10 + 1e-9) + 1 = 11 values; the 1e-9 keeps a
        // quotient like 9.9999999 from dropping the last value. The count is capped at 200.
        var count = Math.Clamp((int)Math.Floor((end - start) / step + 1e-9) + 1, 1, 200);
        // Rounding removes drift from adding the step repeatedly.
        return Enumerable.Range(0, count).Select(i => Math.Round(start + i * step, 6)).ToArray();
    }

    /// <summary>The print-height bands a sliced tower has, one per tested value: the list in calibration_schedule, else the first band at 0 and the others at calibration_first_band_z plus calibration_band_height per band.</summary>
    public static IReadOnlyList<(double Z, double Value)> Bands(ConfigSet s, string? mode = null)
    {
        mode ??= Cfg.Str(s, "calibration_mode", "none");
        var key = KeyFor(mode);
        if (key is null) return Array.Empty<(double, double)>();
        var list = Cfg.Str(s, "calibration_schedule", "");
        if (list.Length > 0)
        {
            var parsed = new List<(double Z, double Value)>();
            // Format "key:z=v,z=v;key2:...". Entries for other keys and unparsable points are
            // skipped; if nothing parses, the computed bands below are used.
            foreach (var entry in list.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var colon = entry.IndexOf(':');
                if (colon <= 0 || entry[..colon].Trim() != key) continue;
                foreach (var point in entry[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var eq = point.IndexOf('=');
                    if (eq > 0 && double.TryParse(point[..eq], NumberStyles.Float, Inv, out var z)
                        && double.TryParse(point[(eq + 1)..], NumberStyles.Float, Inv, out var v))
                        parsed.Add((z, v));
                }
            }
            if (parsed.Count > 0) return parsed.OrderBy(b => b.Z).ToList();
        }
        var height = Cfg.Float(s, "calibration_band_height", 5);
        var first = Cfg.Float(s, "calibration_first_band_z", 0);
        // Example: first 1 and height 5 give band starts 0, 6, 11.
        return Values(s, mode).Select((v, i) => (i == 0 ? 0 : first + i * height, v)).ToList();
    }

    /// <summary>Which band (height index) a print height falls into: the last band whose start is at or below it.</summary>
    public static int BandAt(ConfigSet s, double z, string? mode = null)
    {
        var bands = Bands(s, mode);
        var i = 0;
        while (i + 1 < bands.Count && bands[i + 1].Z <= z + 1e-9) i++;
        return i;
    }

    /// <summary>
    /// Compares the settings rather than the mode names, so a pressure-advance pattern passes
    /// against tower settings and vice versa.
    /// </summary>
    static void Check(ConfigSet s, string mode)
    {
        var declared = Cfg.Str(s, "calibration_mode", "none");
        if (KeyFor(declared) != KeyFor(mode))
            throw new ArgumentException($"the settings describe calibration_mode '{declared}', not a {KeyFor(mode)} calibration ('{mode}') - pass the settings the calibration print was sliced with");
    }

    /// <summary>The tested value at the chosen band/object, and the notes that go with it.</summary>
    static (int B, double V, List<string> W) Pick(ConfigSet s, string mode, int? band, double? z, bool objects = false)
    {
        Check(s, mode);
        var warn = new List<string>();
        // Objects are numbered by position in Values, so calibration_schedule does not apply to
        // them.
        var values = objects ? Values(s, mode).Select((v, i) => ((double)i, v)).ToList() : Bands(s, mode).ToList();
        // Temperatures under 100 are treated as unusable.
        if (values.Count == 0 || (mode == "temperature_tower" && values.Any(v => v.Item2 < 100)))
            throw new ArgumentException($"calibration '{mode}': no usable tested values (check calibration_start / _end / _step and, for temperature, the filament's nozzle_temperature_range_low / _high)");
        // An explicit band wins over a height; one of the two is required.
        var b = band ?? BandAt(s, z ?? throw new ArgumentException("give the best band / object or its height"), mode);
        if (b < 0 || b >= values.Count) { warn.Add($"{(objects ? "object" : "band")} {b} is outside the {values.Count} tested; using the nearest."); b = Math.Clamp(b, 0, values.Count - 1); }
        // With only one or two values, every band is an end, so no warning is given.
        if (values.Count > 2 && (b == 0 || b == values.Count - 1))
            warn.Add("The best result is at the end of the tested range - the optimum may lie beyond it; extend the range and print again.");
        return (b, values[b].Item2, warn);
    }

    static CalibrationResult Result(string key, double v, string unit, double tested, string why, List<string> warn, params (string Key, double Value)[] more)
    {
        // The extra pairs go into the same edit; a repeated key keeps the last value.
        var apply = new Dictionary<string, string> { [key] = Num(v) };
        foreach (var (k2, v2) in more) apply[k2] = Num(v2);
        return new(key, v, unit, tested, apply, why, warn);
    }

    // ---------- per-mode measurements ----------

    /// <summary>The best band of a temperature tower; the first layer gets 5 °C more, exported as its own setting.</summary>
    public static CalibrationResult Temperature(ConfigSet s, int? bestBand = null, double? bestZ = null)
    {
        var (b, t, warn) = Pick(s, "temperature_tower", bestBand, bestZ);
        return Result("temperature", t, "°C", t,
            $"Band {b} printed at {t:F0} °C was the best (bridges, stringing, layer bond); first layer +5 °C.", warn,
            ("first_layer_temperature", t + 5));
    }

    /// <summary>Extrusion multiplier from a single wall: mm³ expected vs mm³ deposited (the measured width) times the current multiplier.</summary>
    public static CalibrationResult FlowFromWall(double currentMultiplier, double measuredWallMm, double lineWidthMm, double layerHeightMm, int perimeters = 1)
    {
        var warn = new List<string>();
        if (measuredWallMm <= 0 || lineWidthMm <= 0) throw new ArgumentException("measured wall and line width must be positive");
        // n perimeters: one full bead plus (n-1) beads with the overlap between them (line_width - layer_height*(1-pi/4))
        var expected = lineWidthMm + Math.Max(0, perimeters - 1) * (lineWidthMm - layerHeightMm * (1 - Math.PI / 4));
        // A thicker wall than expected gives a ratio below 1, so the multiplier drops: 1.0 x 0.45
        // / 0.48 = 0.9375.
        var ratio = expected / measuredWallMm;
        var m = currentMultiplier * ratio;
        // The sign is positive when the wall is thicker than expected.
        if (ratio is < 0.8 or > 1.2) warn.Add($"The wall is {(1 / ratio - 1) * 100:+0;-0} % off the expected {expected:F3} mm - more than a flow error explains; check the caliper reading and that the wall count is {perimeters}.");
        if (m is < 0.5 or > 1.5) { warn.Add($"{m:F3} is outside the extrusion_multiplier range 0.5-1.5; clamped."); m = Math.Clamp(m, 0.5, 1.5); }
        const string key = "extrusion_multiplier";
        return new(key, Math.Round(m, 4), "", currentMultiplier, new Dictionary<string, string> { [key] = Num(Math.Round(m, 4)) },
            $"Expected wall {expected:F3} mm ({perimeters} x {lineWidthMm:F2} mm beads at {layerHeightMm:F2} mm), measured {measuredWallMm:F3} mm: {currentMultiplier:F3} x {ratio:F4} = {m:F4}.", warn);
    }

    /// <summary>The best object of a flow sweep (one object per tested extrusion-multiplier value): the smoothest top surface with no ridges or gaps.</summary>
    public static CalibrationResult FlowFromBlocks(ConfigSet s, int bestObject)
    {
        var (n, v, warn) = Pick(s, "flow_rate", bestObject, null, true);
        return Result("extrusion_multiplier", v, "", v,
            $"Block {n} (extrusion_multiplier {v:F3}) had the smoothest top surface without ridges or gaps.", warn);
    }

    /// <summary>The best band of a PA tower or object of a PA pattern: the corners that came out sharpest, no bulges and no gaps.</summary>
    public static CalibrationResult PressureAdvance(ConfigSet s, int? bestBand = null, double? bestZ = null, int? bestObject = null)
    {
        var object_ = bestObject is not null;
        // Passing an object selects the pattern, and the object number takes the place of the
        // band.
        var (n, k, warn) = Pick(s, object_ ? "pressure_advance_pattern" : "pressure_advance_tower", bestObject ?? bestBand, bestZ, object_);
        if (k > 0.2) warn.Add($"{k:F3} s is high for the direct-drive Orbiter (typically 0.02-0.08 s); flexible filaments excepted.");
        return Result("pressure_advance", k, "s", k,
            $"{(object_ ? "Pattern line" : "Band")} {n} (M572 S{k:F3}) had the sharpest corners without bulges or gaps.", warn,
            ("enable_pressure_advance", 1));
    }

    /// <summary>The best band of a retraction tower: the shortest retraction that shows no stringing between the towers.</summary>
    public static CalibrationResult RetractionLength(ConfigSet s, int? bestBand = null, double? bestZ = null)
    {
        var (b, len, warn) = Pick(s, "retraction_tower", bestBand, bestZ);
        if (len > 2) warn.Add($"{len:F2} mm is long for a direct drive (the Orbiter usually needs 0.4-1.5 mm); check temperature and drying first.");
        return Result("retract_length", len, "mm", len,
            $"Band {b} ({len:F2} mm) is the shortest retraction without stringing.", warn);
    }

    /// <summary>Max volumetric speed from a max-flow tower: the last band before extrusion failed, with a safety margin, capped at the hotend limit.</summary>
    public static CalibrationResult MaxVolumetricSpeed(ConfigSet s, double failZ, double safety = 0.9)
    {
        Check(s, "max_volumetric_speed");
        var bands = Bands(s, "max_volumetric_speed");
        if (bands.Count == 0) throw new ArgumentException("calibration 'max_volumetric_speed': no tested values");
        var warn = new List<string>();
        var fail = BandAt(s, failZ, "max_volumetric_speed");
        // The band before the failing one is taken as the last good one.
        var good = fail - 1;
        if (good < 0) { warn.Add("Extrusion failed in the first band: the whole range is too fast; restart lower."); good = 0; }
        var vol = bands[good].Item2;
        // Example: 20 mm3/s x 0.9 = 18 mm3/s.
        var setting = Math.Round(vol * safety, 2);
        var cap = Cfg.Float(s, "machine_max_volumetric_speed", 24);
        if (setting > cap) { warn.Add($"Capped at the hotend's machine_max_volumetric_speed {cap:F1} mm3/s."); setting = cap; }
        // Reported only when the failure height lies a full band height past the last band's
        // start.
        if (fail == bands.Count - 1 && failZ > bands[^1].Item1 + Cfg.Float(s, "calibration_band_height", 5))
            warn.Add("No failure inside the tower: the limit is above the tested range.");
        // the same volume per second expressed as a print speed at the configured bead size
        var w = Cfg.PercentOf(s, "line_width", Cfg.Float(s, "nozzle_diameter", 0.4), 0.45);
        var h = Cfg.Float(s, "layer_height", 0.2);
        // Example: 0.45 x 0.2 mm beads give (0.45 - 0.043) x 0.2 ≈ 0.081 mm², so 18 mm3/s is about
        // 221 mm/s.
        var beadArea = (w - h * (1 - Math.PI / 4)) * h;
        return Result("filament_max_volumetric_speed", setting, "mm3/s", vol,
            $"Extrusion failed from band {fail} ({bands[fail].Item2:F1} mm3/s, z {failZ:F1} mm); band {good} ({vol:F1} mm3/s) was the last good one; keep {safety:P0} of it = {setting:F2} mm3/s, i.e. {setting / beadArea:F0} mm/s at {w:F2} x {h:F2} mm beads.", warn);
    }
}
