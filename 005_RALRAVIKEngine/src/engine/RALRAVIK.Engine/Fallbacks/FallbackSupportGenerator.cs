#pragma warning disable CA1822
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>
/// Surface field and level, used by the generic overhang metric.
/// </summary>
public interface ISurfaceExtras { double Field(Vec3 p); double Level { get; } }

/// <summary>Overhang analysis + polygon-stack support generation.</summary>
[Fallback("Support")]
public sealed class FallbackSupportGenerator : ISupportGenerator
{
    /// <summary>
    /// Overhang metrics along the per-point layering direction at the configured
    /// threshold angle. The second value is the overhang area that vertical
    /// layering would have on top of the plan's own overhang area.
    /// </summary>
    public OverhangReport AnalyseOverhangs(TriangleMesh mesh, LayerPlan plan, ConfigSet s)
    {
        var thr = Cfg.F(s, "support_threshold_angle", 50);
        // Same per-point layering direction the region builder uses, so both
        // metrics read one consistent surface.
        var dirOf = BuildDirection(plan);
        var (sideWall, overhang, ov) = OverhangMath.Analyse(mesh, dirOf, thr);
        var notes = new List<string> { $"FALLBACK overhang analysis, threshold {thr:0.#} deg from the layer plane, strategy {plan.Strategy}" };
        // A planar plan's own area already is the vertical-layering area, so the extra comes out
        // as zero there.
        var projA = plan.Strategy == "planar" ? overhang
            : OverhangMath.Analyse(mesh, _ => Vec3.UnitZ, thr).Item2;
        // Clamped so a plan with more overhang than vertical layering reports no negative extra.
        var projB = Math.Max(0d, projA - overhang);
        return new OverhangReport(sideWall, projB, overhang, ov, notes, null);
    }

    /// <summary>Per-point layering direction for the supplied plan: vertical for
    /// planar, the cone axis for conical, otherwise the nozzle axis of the surface
    /// found for the point.</summary>
    public static Func<Vec3, Vec3> BuildDirection(LayerPlan plan)
    {
        var layers = plan.Surfaces;
        if (layers.Count == 0 || layers.All(x => x.Kind == SurfaceKind.Planar)) return _ => Vec3.UnitZ;
        var first = layers[0];
        if (first is ConicalSurface cone) return p => FallbackLayerPlanner.ConeAxis(p, cone.Center, cone.R0, cone.AngleDeg);
        // The surface for the point is found by binary search on signed distance.
        return p =>
        {
            // Finds the lowest index whose signed distance is not positive, or the last index when
            // the point lies above every surface; this assumes signed distance falls as the index
            // rises.
            int lo = 0, hi = layers.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (layers[mid].SignedDistance(p) > 0) lo = mid + 1;
                else hi = mid;
            }
            var surf = layers[lo];
            return surf.NozzleAxis(surf.ToUV(p));
        };
    }

    /// <summary>
    /// Support generation: a layer's overhang is what it extends beyond the
    /// layer below grown by thickness·tan(threshold), opened by 0.2. Overhangs are
    /// carried downward starting below the Top Z distance, kept clear of the part
    /// by the XY distance.
    /// </summary>
    public void Generate(IReadOnlyList<LayerSlice> layers, TriangleMesh worldMesh, ConfigSet s, IProgressSink progress)
    {
        // Cleared before the early return so disabled support or a rerun leaves no stale areas.
        foreach (var l in layers) l.SupportAreas.Clear();
        if (!Cfg.B(s, "enable_support", false) || layers.Count < 2) return;

        // The clamp keeps tan finite and positive: 89° gives about 57.
        var thr = Math.Clamp(Cfg.F(s, "support_threshold_angle", 50), 1, 89);
        var xy = Cfg.F(s, "support_object_xy_distance", 0.4);
        var topZ = Cfg.F(s, "support_top_z_distance", 0.2);

        var need = new List<ExPolygon>[layers.Count];
        Parallel.For(0, layers.Count, i =>
        {
            need[i] = [];
            // Every entry must be non-null because the downward pass reads all of them; layer 0
            // never has an overhang.
            if (i == 0 || layers[i].Islands.Count == 0) return;
            // For example, thickness 0.2 at 50° gives tan ≈ 1.19 and a growth of about 0.24.
            var delta = layers[i].Surface.Thickness * Math.Tan(thr * Math.PI / 180);
            var below = PolyOps.Offset(layers[i - 1].Islands, delta);
            need[i] = PolyOps.Opening(PolyOps.Difference(layers[i].Islands, below), 0.2);
        });

        var spread = new List<ExPolygon>();
        var pending = new Queue<(int Level, List<ExPolygon> Due)>();
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            progress.Token.ThrowIfCancellationRequested();
            if (need[i].Count > 0)
            {
                // For example, topZ 0.2 at thickness 0.2 gives reach 2. Math.Round rounds halves
                // to even, and the 0.01 floor guards zero thickness.
                var reach = Math.Max(1, (int)Math.Round(topZ / Math.Max(0.01, layers[i].Surface.Thickness)) + 1);
                pending.Enqueue((i - reach, need[i]));          // starts once the Top Z clearance is passed
            }
            while (pending.Count > 0 && pending.Peek().Level >= i) spread = PolyOps.Union(spread, pending.Dequeue().Due);
            if (spread.Count == 0) continue;
            var keepOut = PolyOps.Offset(layers[i].Islands, xy);
            // Spread area that overlaps an island is removed together with an
            // XY-distance margin around the overlap.
            var over = PolyOps.Intersection(spread, layers[i].Islands);
            // Reassigning spread makes the cut persist for every lower layer, so support stops
            // below where it meets the part.
            if (over.Count > 0) spread = PolyOps.Difference(spread, PolyOps.Offset(over, xy));
            var res = PolyOps.Difference(spread, keepOut);
            // The area filter applies only to this layer's output; spread keeps the small pieces.
            res = res.Where(e => e.Area() > 0.5).ToList();
            layers[i].SupportAreas.AddRange(res);
        }
        progress.Report("support", 1, null);
    }

    // ─────────────────────────────────────────────────  ADHESION
    /// <summary>
    /// Bed adhesion on the first layer: brim loops at (k + ½)·line width around
    /// the first-layer union of islands and support; skirt loops at
    /// skirt_distance beyond the brim.
    /// </summary>
    public IReadOnlyList<ExtrusionPath> Adhesion(IReadOnlyList<LayerSlice> layers, ConfigSet s)
    {
        var paths = new List<ExtrusionPath>();
        var first = layers.FirstOrDefault(l => l.Islands.Count > 0);
        if (first is null) return paths;
        var w = Cfg.Width(s, "line_width", Cfg.F(s, "nozzle_diameter", 0.4), 0.45);
        var h = first.Surface.Thickness;
        // Adhesion runs at the slower of the two configured speeds.
        var cap = Math.Min(Cfg.F(s, "skirt_brim_speed", 40), Cfg.F(s, "first_layer_speed", 25));
        var regions = PolyOps.Union(first.Islands, first.SupportAreas);
        var bt = Cfg.S(s, "brim_type", "auto_brim").Trim();
        double bw = Cfg.F(s, "brim_width", 5);
        if (bt == "no_brim") bw = 0;
        else if (bt == "auto_brim")
        {
            // Auto brim only for parts taller than three times the footprint span.
            double maxZ = layers.Where(l => l.Islands.Count > 0)
                                .Select(l => l.Surface.To3D(Vec2.Zero).Z).DefaultIfEmpty(0).Max();
            double footprintArea = PolyOps.Area(first.Islands);
            // For example, a footprint area of 400 gives a span of 20, so auto brim needs a height
            // above 60.
            double footprintSpan = Math.Sqrt(Math.Max(1e-9, footprintArea));
            if (maxZ <= 3.0 * footprintSpan) bw = 0;
        }
        // For example, a width of 5 with a line width of 0.45 gives 11 loops.
        var count = (int)Math.Floor(bw / w);
        for (int k = 0; k < count; k++)
        {
            // The half-width offset puts each loop's inner edge on the previous one, and the first
            // loop's on the region.
            var polys = PolyOps.Offset(regions, w * (k + 0.5), JoinStyle.Miter, 3);
            foreach (var poly in polys) paths.Add(Loop(first.Surface, poly.Contour, PathRole.Brim, w, h, cap));
        }
        var skirtLoops = Cfg.I(s, "skirt_loops", 1);
        // Skirt sits skirt_distance outside the outermost brim loop.
        double skDist = Cfg.F(s, "skirt_distance", 3) + count * w;
        if (skirtLoops > 0)
        {
            for (int k = 0; k < skirtLoops; k++)
            {
                var polys = PolyOps.Offset(regions, skDist + w * (k + 0.5), JoinStyle.Miter, 3);
                foreach (var poly in polys) paths.Add(Loop(first.Surface, poly.Contour, PathRole.Skirt, w, h, cap));
            }
        }
        return paths;
    }

    private static ExtrusionPath Loop(ILayerSurface s, Polygon2 poly, PathRole role, double w, double h, double v)
    {
        var p = new ExtrusionPath { Role = role, Closed = true, Width = w, Height = h, Speed = v };
        foreach (var q in poly.Points) p.Points.Add(new PathPoint(s.To3D(q), s.NozzleAxis(q)));
        return p;
    }
}

/// <summary>Mesh export to STL/3MF.</summary>
[Fallback("Core")]
public sealed class FallbackMeshExporter : IMeshExporter
{
    /// <summary>
    /// Export the objects' world meshes to 3MF, or to STL as one merged mesh
    /// with the object names joined into the header.
    /// </summary>
    public void Write(string path, IReadOnlyList<ModelObject> objects)
    {
        // 3MF keeps the objects separate; only STL merges them.
        if (path.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase)) { Core.MeshIO.Write(path, objects); return; }
        var merged = new TriangleMesh();
        foreach (var o in objects)
        {
            var m = o.WorldMesh();
            // Each object's triangle indices are shifted by the vertex count merged so far.
            int b = merged.Vertices.Count;
            merged.Vertices.AddRange(m.Vertices);
            foreach (var t in m.Triangles) merged.Triangles.Add((t.Item1 + b, t.Item2 + b, t.Item3 + b));
        }
        Core.MeshIO.Write(path, merged, string.Join(",", objects.Select(o => o.Name)));
    }
}
