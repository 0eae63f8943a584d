/*
 * Works out how many nozzles a scene uses and which settings each nozzle slices with. It then
 * folds per-nozzle values that differ into one settings stage. Count sets the nozzle range that
 * Flatten and Validate iterate over. For each index, Effective either calls a settings-module
 * method found by reflection or merges the scene's config layers itself. Flatten writes
 * comma-joined values and the final extruder_count, and Validate prefixes each message with its
 * one-based nozzle number.
 */
using System.Globalization;
using System.Reflection;
using RALRAVIK.Contracts;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine;

/// <summary>Resolves settings per nozzle and merges per-nozzle numeric values into one stage.</summary>
public static class ExtruderSettings
{
    /// <summary>
    /// Object and volume extruders are zero-based, hence the +1, while the listed config keys are
    /// read as one-based numbers, with zero or unparsable values ignored. Example: two filaments, a
    /// volume on extruder 2 and support_extruder "4" give max(2, 3, 4) = 4.
    /// </summary>
    public static int Count(Scene scene)
    {
        int n = Math.Max(1, scene.ExtruderFilaments.Count);
        foreach (var obj in scene.Objects)
        {
            n = Math.Max(n, obj.Extruder + 1);
            foreach (var v in obj.Volumes) n = Math.Max(n, v.Extruder + 1);
        }
        var eff = scene.Effective(null);
        foreach (var key in new[] { "support_extruder", "support_interface_extruder", "wipe_tower_extruder", "wall_extruder", "infill_extruder", "solid_infill_extruder" })
        {
            string? value = null;
            // Any exception from Raw leaves value null, so that key adds nothing to the count.
            try { value = eff.Raw(key); } catch { }
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v2) && v2 > 0) n = Math.Max(n, v2);
        }
        return n;
    }

    /// <summary>
    /// These keys are flattened per nozzle on top of every numeric schema key, even when the schema
    /// does not mark them as numeric.
    /// </summary>
    private static readonly string[] Overridable =
    [
        "retract_length", "retract_speed", "deretract_speed", "retract_restart_extra", "retract_before_travel",
        "retract_when_changing_layer", "z_hop", "z_hop_type", "retract_lift_above", "retract_lift_below", "retract_lift_enforce",
        "wipe", "wipe_distance", "retract_before_wipe",
    ];

    /// <summary>
    /// The lookup runs once. It yields null when the type or the exact (Scene, int, ModelObject)
    /// overload cannot be found, which sends Effective to the local merge below.
    /// </summary>
    private static readonly Lazy<MethodInfo?> SettingsEffective = new(() =>
        Type.GetType("RALRAVIK.Settings.Extruders, RALRAVIK.Settings", false)?.GetMethod(
            "Effective",
            BindingFlags.Public | BindingFlags.Static,
            [typeof(Scene), typeof(int), typeof(ModelObject)]));

    /// <summary>Settings in effect for one nozzle.</summary>
    public static ConfigSet Effective(Scene scene, int i, ModelObject? obj)
    {
        try
        {
            if (SettingsEffective.Value?.Invoke(null, [scene, i, obj]) is ConfigSet settings) return settings;
        }
        catch { }

        // An index outside the filament list falls back to the scene's single filament.
        var filament = i >= 0 && i < scene.ExtruderFilaments.Count ? scene.ExtruderFilaments[i] : scene.Filament;
        return ConfigSet.Merge(scene.Printer, filament, scene.Process, obj?.Overrides);
    }

    /// <summary>Write comma-separated per-nozzle values for keys whose raw values differ between nozzles.</summary>
    public static void Flatten(ConfigSet stage, Scene scene, ModelObject? obj, ISettingsSchema schema)
    {
        int n = Count(scene);
        if (n <= 1) return;
        var perExtruder = Enumerable.Range(0, n).Select(i => Effective(scene, i, obj)).ToList();
        foreach (var key in schema.All.Where(d => d.Scope == SettingScope.Numeric).Select(d => d.Key).Concat(Overridable).Distinct().ToList())
        {
            var raw = perExtruder.Select(c => { try { return c.Raw(key); } catch { return null; } }).ToList();
            // Keys unreadable for any nozzle, or identical on all nozzles, keep whatever value the
            // stage already has.
            if (raw.Any(v => v is null) || raw.Distinct(StringComparer.Ordinal).Count() == 1) continue;
            // Values that already hold commas or newlines are skipped, since joining them would
            // make the per-nozzle split ambiguous.
            if (raw.Any(v => v!.Contains(',') || v.Contains('\n'))) continue;
            stage.Values[key] = string.Join(",", raw!);
        }
        // The scene may need more nozzle slots than the machine declares.
        stage.Values["extruder_count"] = Math.Max(n, (int)Math.Round(Cfg.F(stage, "extruder_count", 1))).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Validate what will actually slice for each nozzle index.</summary>
    public static IEnumerable<string> Validate(Scene scene, ModelObject? obj, ISettingsSchema schema)
    {
        int n = Count(scene);
        if (n <= 1) return schema.Validate(scene.Effective(obj));
        var messages = new List<string>();
        for (int i = 0; i < n; i++)
            foreach (var message in schema.Validate(Effective(scene, i, obj))) messages.Add($"extruder {i + 1}: {message}");
        return messages.Distinct();
    }
}
