using RALRAVIK.Contracts;

namespace RALRAVIK.Engine;

/// <summary>Multi-object plate support: unique object labels and re-labelling
/// of object-less paths when objects are sliced separately.</summary>
public static class PlateAssembly
{
    /// <summary>Unique, non-empty names for per-object groups: "Box", "Box (2)", "Box (3)", …</summary>
    public static List<string> UniqueNames(IEnumerable<string> names)
    {
        // Names compare case-insensitively, so "Box" then "box" gives "Box", "box (2)"; blank or
        // null names become "object".
        var result = new List<string>();
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in names)
        {
            var n = string.IsNullOrWhiteSpace(raw) ? "object" : raw.Trim();
            // c counts copies so far, so the third "Box" gets "Box (3)".
            if (seen.TryGetValue(n, out var c)) { seen[n] = c + 1; result.Add($"{n} ({c + 1})"); }
            else { seen[n] = 1; result.Add(n); }
        }
        return result;
    }

    /// <summary>Wrap a per-object slice: tag <c>ObjectIndex</c>-less paths with
    /// <paramref name="objectIndex"/> so grouping/part-cooling/skin-settings treat this
    /// geometry as belonging to that object.</summary>
    /// <param name="skirtIsObjects">Tag skirt paths as the object too (one skirt per
    /// object rather than one around the whole bed).</param>
    public static SlicedModel Labelled(SlicedModel src, int objectIndex, bool skirtIsObjects = false)
    {
        var result = new SlicedModel { Plan = src.Plan };
        result.Warnings.AddRange(src.Warnings);
        result.Thumbnails.AddRange(src.Thumbnails);

        // Layers are new objects, but the path objects are shared with src, so the relabelling
        // below changes src as well.
        foreach (var layer in src.Layers)
        {
            var l = new LayerToolpaths { Surface = layer.Surface, FanPercent = layer.FanPercent, NozzleTempC = layer.NozzleTempC };
            l.EventsBefore.AddRange(layer.EventsBefore);
            foreach (var path in layer.Paths)
            {
                // Object-less skirt and support-base paths stay shared by the whole plate; with
                // skirtIsObjects only the skirt is claimed by this object.
                if (path.ObjectIndex < 0 &&
                    (path.Role == PathRole.Skirt || path.Role == PathRole.SupportBase) &&
                    !(skirtIsObjects && path.Role == PathRole.Skirt))
                    continue; // keep object-less (shared by the whole plate)
                // Paths that already carry an object index keep it.
                if (path.ObjectIndex < 0) path.ObjectIndex = objectIndex;
            }
            l.Paths.AddRange(layer.Paths);
            result.Layers.Add(l);
        }
        return result;
    }

    /// <summary>Lowest print z of a layer; the surface height when it has no printed points.</summary>
    public static double LowestZ(LayerToolpaths l)
    {
        // MaxValue marks "no printed point seen"; travel and retract moves are skipped because
        // they deposit nothing.
        double z = double.MaxValue;
        foreach (var p in l.Paths)
        {
            if (p.Role is PathRole.Travel or PathRole.Retract) continue;
            foreach (var pt in p.Points) if (pt.P.Z < z) z = pt.P.Z;
        }
        return z == double.MaxValue ? l.Surface.To3D(Vec2.Zero).Z : z;
    }

    /// <summary>
    /// Move per-object layer events into the merged model. Duplicate events (same
    /// kind/value, e.g. a toolchange stamped on every object of an all-objects filament
    /// change) become ONE event on a layer printed by any of those objects — it must
    /// happen once, not once per object. Events above the last object layer are dropped
    /// (warned).
    /// </summary>
    public static string ApplyEvents(SlicedModel merged, IReadOnlyList<ModelObject> objects, List<string> warnings)
    {
        // 1. collect distinct events with the set of object indices that carried them
        var distinct = new List<(LayerEvent E, HashSet<int> Objs)>();
        for (int oi = 0; oi < objects.Count; oi++)
            foreach (var e in objects[oi].LayerEvents)
            {
                // Events match on kind, extruder and text, with z equal within 1e-4.
                int idx = distinct.FindIndex(d => d.E.Kind == e.Kind && d.E.Extruder == e.Extruder &&
                                                   d.E.Text == e.Text && Math.Abs(d.E.Z - e.Z) < 1e-4);
                if (idx >= 0) distinct[idx].Objs.Add(oi);
                else distinct.Add((e, new HashSet<int> { oi }));
            }

        var applied = new System.Text.StringBuilder();
        // 2. place each on the first merged layer printed by one of its objects at/after its z
        foreach (var (e, objs) in distinct.OrderBy(d => d.E.Z))
        {
            int target = -1;
            for (int i = 0; i < merged.Layers.Count && target < 0; i++)
            {
                var layer = merged.Layers[i];
                bool owns = layer.Paths.Any(p => objs.Contains(p.ObjectIndex));
                // The 1e-6 slack still counts a layer whose lowest z sits exactly at the event z.
                if (owns && LowestZ(layer) >= e.Z - 1e-6) target = i;
            }
            if (target < 0)
            {
                warnings.Add($"layer event {e.Kind} at z {e.Z:0.###} is above the top of the print - dropped");
                continue;
            }
            var l = merged.Layers[target];
            // dedupe across objects that shared a layer (all-objects toolchange): one event
            if (!l.EventsBefore.Any(x => x.Kind == e.Kind && x.Extruder == e.Extruder && x.Text == e.Text))
                l.EventsBefore.Add(e);
            // Each placed event adds "layer:kind:extruder:text;", e.g. "3:K:1:T;".
            applied.Append(target).Append(':').Append(e.Kind).Append(':').Append(e.Extruder)
                   .Append(':').Append(e.Text).Append(';');
        }

        return applied.ToString();
    }
}
