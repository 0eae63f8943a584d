using System.Linq;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Maps a foreign slicer's print <c>[settings]</c> onto the internal keys used
/// by the engine. Known foreign spellings are bridged by the alias table;
/// unknown settings are reported rather than silently dropped.
/// </summary>
public static class SlicerSettingsMap
{
    /// <summary>
    /// Optional key mapper set by the host: maps the slicer settings of a dialect
    /// to engine keys. When set it supersedes the alias table.
    /// </summary>
    public static Func<IReadOnlyDictionary<string, string>, string, IReadOnlyDictionary<string, string>>? Mapper { get; set; }

    /// <summary>
    /// Two foreign spellings can map to the same canonical key (wall_loops and wall_count both
    /// become perimeters). If both are present, whichever is applied later overwrites the other.
    /// </summary>
    static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        // Foreign spellings → our canonical keys.
        ["wall_loops"] = "perimeters",
        ["sparse_infill_density"] = "fill_density",
        ["sparse_infill_pattern"] = "fill_pattern",
        ["top_shell_layers"] = "top_solid_layers",
        ["bottom_shell_layers"] = "bottom_solid_layers",
        ["initial_layer_print_height"] = "first_layer_height",
        ["support_material"] = "enable_support",
        ["support_material_style"] = "support_type",
        ["seam_position"] = "seam_position",
        ["infill_density"] = "fill_density",
        ["wall_count"] = "perimeters",
    };

    // Per-object bookkeeping / geometry the 3MF carries as settings; never supported.
    static readonly HashSet<string> NotSettings = new(StringComparer.Ordinal)
    {
        "name", "extruder", "matrix", "volume_type", "modifier", "face_count", "id", "subtype", "locked", "identify_id",
        "printable", "object_id", "instance_id", "plater_id", "plater_name", "thumbnail_file", "backup_id",
        "source_in_inches", "source_in_meters", "mesh_stat", "text", "shape",
    };

    /// <summary>
    /// Keys rejected here are dropped without being reported as unmapped. This applies to keys with
    /// a "source_" or "slic3rpe:" prefix.
    /// </summary>
    public static bool IsSetting(string key) =>
        !NotSettings.Contains(key)
        && !key.StartsWith("source_", StringComparison.Ordinal)
        && !key.StartsWith("slic3rpe:", StringComparison.Ordinal);

    /// <summary>Applies settings of dialect <paramref name="dialect"/>; returns the keys that did not map.</summary>
    public static List<string> Apply(IReadOnlyDictionary<string, string> values, string dialect, ConfigSet target)
    {
        var unmapped = new List<string>();
        var known = values.Where(kv => IsSetting(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // With nothing to map, the Mapper is never called and an empty list is returned.
        if (known.Count == 0) return unmapped;

        if (Mapper is not null)
        {
            var mapped = Mapper(known, dialect);
            foreach (var (key, value) in mapped)
                target.Values[key] = value;
            // A key counts as mapped if the mapper output holds either its own name or its alias,
            // so wall_loops counts when "perimeters" comes back.
            unmapped.AddRange(known.Keys.Where(k => !mapped.ContainsKey(k) && !mapped.ContainsKey(Aliases.GetValueOrDefault(k, k))));
            return unmapped;
        }

        foreach (var (key, value) in known)
        {
            var canonical = Aliases.TryGetValue(key, out var alias) ? alias : key;
            // Only assign keys our engine actually knows (defaults table).
            if (ConfigSet.DefaultLookup is not null && ConfigSet.DefaultLookup(canonical) is null)
            {
                // Report the key under its original foreign spelling, not the canonical one. When
                // DefaultLookup is null, every key is assigned.
                unmapped.Add(key);
                continue;
            }
            target.Values[canonical] = value;
        }
        return unmapped;
    }
}
