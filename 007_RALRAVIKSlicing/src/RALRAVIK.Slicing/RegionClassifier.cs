using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing;

/// <summary>
/// Per layer, classifies the solid area into regions. Material with no
/// support from the layer below (beyond the overhang reach) becomes
/// BRIDGE or OVERHANG, depending on how much of its rim is anchored. The
/// supported remainder splits into BOTTOM, TOP, solid INTERNAL and sparse
/// INTERNAL by exposure to the layers above and below. Each region is then
/// split by extruder area, per-layer-z overrides and modifier volumes.
/// Unsupported pieces carry metrics: the unsupported fraction of the layer,
/// the overhang angle, the anchored rim fraction and the anchor count.
/// Layers run in parallel. Cross-layer covers come from a shared
/// <see cref="Transitions"/> analysis that is built once up front.
/// </summary>
public sealed class RegionClassifier : IRegionClassifier
{
    public void Classify(IReadOnlyList<LayerSlice> layers, ModelObject obj, ConfigSet settings, IProgressSink progress)
    {
        var s = SlicingSettings.From(settings, SettingsUse.Regions);
        int L = layers.Count;
        if (L == 0) return;
        // Built once before the parallel loop because every layer reads it without locking.
        var tr = Transitions.Build(layers, progress.Token);
        int done = 0;
        var gate = new object();
        System.Threading.Tasks.Parallel.For(0, L, new System.Threading.Tasks.ParallelOptions { CancellationToken = progress.Token },
            i =>
            {
                ClassifyLayer(layers, i, obj, s, tr);
                int d = Interlocked.Increment(ref done);
                // Reports every 16 layers and at the last one; the lock keeps calls to the sink
                // from overlapping.
                if (d % 16 == 0 || d == L) { lock (gate) progress.Report("regions", d / (double)L); }
            });
    }

    private static int ShellCount(IReadOnlyList<LayerSlice> layers, int i, int dir, int n, double minThick)
    {
        if (n <= 0) return 0;
        double t = layers[i].Surface.Thickness;
        int k = n;
        // Grows the count until this layer plus the next k-1 layers reach minThick. For example,
        // with thickness 0.2, n=3 and minThick 0.8: 0.2+0.4 < 0.8 gives k=4, and 0.2+0.6 is not
        // below 0.8, so the result is 4. SumThick stops at the part's edge, so there the sum stops
        // growing and the cap of 200 is what ends the loop.
        while (t + SumThick(layers, i, dir, k - 1) < minThick && k < 200) { k++; }
        return k;
    }

    private static double SumThick(IReadOnlyList<LayerSlice> layers, int i, int dir, int k)
    {
        double t = 0;
        for (int u = 1; u <= k; u++)
        {
            int j = i + dir * u;
            if (j < 0 || j >= layers.Count) break;
            t += layers[j].Surface.Thickness;
        }
        return t;
    }

    /// Part of this layer not covered by every one of the next n layers in
    /// direction dir. The covers come from the shared
    /// <see cref="Transitions"/> analysis.
    private static List<ExPolygon> Exposed(IReadOnlyList<LayerSlice> layers, int i, int dir, int n, Transitions tr)
    {
        var own = layers[i].Islands;
        if (n <= 0) return new List<ExPolygon>();
        List<ExPolygon>? land = null;
        for (int k = 1; k <= n; k++)
        {
            int j = i + dir * k;
            // Past the first or last layer nothing covers, so the whole layer counts as exposed.
            if (j < 0 || j >= layers.Count) return own;   // open above/below the part
            var cov = tr.Cover(layers, j, i);
            if (cov == null) return own;
            land = land == null ? cov : PolyOpsX.Intersect(land, cov);
            // An empty running intersection means no point is covered by every layer, so
            // everything is exposed.
            if (land.Count == 0) return own;
        }
        return PolyOpsX.Subtract(new List<ExPolygon>(own), land);
    }

    private static void ClassifyLayer(IReadOnlyList<LayerSlice> layers, int i, ModelObject obj,
        SlicingSettings s, Transitions tr)
    {
        var layer = layers[i];
        // Rebuilding from scratch keeps the stage idempotent.
        layer.Regions.Clear();

        var solid = layer.Islands.ToList();
        if (solid.Count == 0) return;

        // Floored at 1e-6 to keep the divisions by th finite.
        double th = Math.Max(1e-6, layer.Surface.Thickness);
        // With th 0.2 both this and eps2 are 0.01; with th 0.4 they are 0.02 and 0.04.
        double eps = Math.Max(0.01, 0.05 * th);                 // opening distance
        double eps2 = Math.Max(0.01, 0.25 * th * th);          // minimum area of an unsupported piece
        int top = ShellCount(layers, i, +1, s.TopSolidLayers, s.TopSolidMinThickness);
        int bot = ShellCount(layers, i, -1, s.BottomSolidLayers, s.BottomSolidMinThickness);
        var exT = PolyOps.Opening(Exposed(layers, i, +1, top, tr), eps);
        var exB = PolyOps.Opening(Exposed(layers, i, -1, bot, tr), eps);

        // Outer skins: exposed directly to the next layer in each direction.
        var outT = top > 0 ? PolyOps.Opening(Exposed(layers, i, +1, 1, tr), eps) : new List<ExPolygon>();
        var outB = bot > 0 ? PolyOps.Opening(Exposed(layers, i, -1, 1, tr), eps) : new List<ExPolygon>();

        var parts = new List<(RegionKind kind, List<ExPolygon> area, RegionInfo? info)>();
        double solidArea = Poly2.Area(solid);

        // --- Material the layer below does not support beyond the overhang
        // reach becomes a bridge or an overhang, by how well its rim is anchored.
        if (i > 0)
        {
            var cover = tr.Cover(layers, i - 1, i);
            if (cover != null)
            {
                // The tiny opening drops slivers left by the subtraction before pieces are
                // measured.
                var orphan = PolyOps.Opening(PolyOpsX.Subtract(solid, cover), 0.002);
                double orphanArea = Poly2.Area(orphan);
                foreach (var part in orphan)
                {
                    var cen0 = Poly2.Centroid(new[] { part });
                    double tilt0 = layer.Surface is LayerSurfaceBase lb0 ? lb0.TiltDeg(cen0) : 0;
                    // Clamped at 0.05 so near-vertical tilts don't blow up the later divisions by
                    // cos0.
                    double cos0 = Math.Max(0.05, Math.Cos(tilt0 * Math.PI / 180));
                    // Horizontal reach the layer below may support. It is th * tan(threshold),
                    // shrunk by the cosine of the local tilt except on Top surfaces. For example,
                    // th 0.2 at 45 degrees gives 0.2, which becomes 0.209 after the margin below.
                    double down = th * Math.Tan(s.OverhangThresholdDeg * Math.PI / 180)
                        * (layer.Surface.Kind == SurfaceKind.Top ? 1.0 : cos0);
                    down = down * 1.02 + 0.005;
                    var shadow = PolyOpsX.Subtract(new List<ExPolygon> { part }, PolyOpsX.Offset(cover, down));
                    shadow = PolyOps.Opening(shadow, eps);
                    foreach (var q in shadow)
                    {
                        double area = q.Area();
                        if (area < eps2) continue;
                        var (reach, nAnchors) = Anchoring(q, cover, down);
                        double perim = Poly2.Perimeter(q);
                        // Mean width of the piece, 2*area/perimeter. For a 10 x 1 rectangle this
                        // is 20/22 ≈ 0.91.
                        double width = perim > 0 ? 2 * area / perim : 0;
                        double twE = layer.Surface.Kind == SurfaceKind.Top ? width : width / cos0;
                        var info = new RegionInfo
                        {
                            UnsupportedFraction = solidArea > 0 ? orphanArea / solidArea : 0,
                            OverhangAngleDeg = Math.Atan((twE + down / (layer.Surface.Kind == SurfaceKind.Top ? 1.0 : cos0)) / th) * 180 / Math.PI,
                            AnchoredFraction = reach,
                            Anchors = nAnchors,
                        };
                        // A bridge needs at least BridgeMinAnchorFraction of its rim anchored and,
                        // in addition, either two separate anchors or 75% of its rim. Everything
                        // else is an overhang.
                        var bridge = reach >= s.BridgeMinAnchorFraction && (nAnchors >= 2 || reach >= 0.75);
                        parts.Add((bridge ? RegionKind.Bridge : RegionKind.Overhang,
                            new List<ExPolygon> { q }, info));
                    }
                }
            }
        }

        // --- Supported remainder: bottom before top before solid internal
        // before sparse internal.
        var any = parts.SelectMany(p => p.Item2).ToList();
        // Each category is cut from what remains after the previous one, so the regions never
        // overlap. Bridges and overhangs take precedence, then bottom wins over top, and top wins
        // over internal solid.
        var rest = PolyOpsX.Subtract(solid, any);
        var outBRest = PolyOpsX.Intersect(outB, rest);
        var botRest = PolyOpsX.Subtract(rest, outBRest);
        var outTRest = PolyOpsX.Intersect(outT, botRest);
        var topRest = PolyOpsX.Subtract(botRest, outTRest);
        var innerT = PolyOpsX.Intersect(PolyOpsX.Union(exT, exB), topRest);
        var innerRest = PolyOpsX.Subtract(topRest, innerT);

        parts.Add((RegionKind.Bottom, outBRest, null));
        parts.Add((RegionKind.Top, outTRest, null));
        parts.Add((RegionKind.InternalSolid, innerT, null));
        parts.Add((RegionKind.Internal, innerRest, null));

        // --- Per-layer-z overrides ------------------------------------------
        ConfigSet? rangeOv = null;
        if (obj.LayerRangeOverrides.Count > 0)
        {
            var cen = Poly2.Centroid(solid);
            double z = layer.Surface.To3D(cen).Z;
            foreach (var (z0, z1, ov) in obj.LayerRangeOverrides)
                if (z >= z0 && z < z1) rangeOv = rangeOv == null ? ov : Named(ConfigSet.Merge(rangeOv, ov), rangeOv.Name + "+" + ov.Name);
        }

        var mods = OrderModifiers(
            SliceAnnotations.Extras(layer).Modifiers, s.ModifierPriority);
        var exts = SliceAnnotations.Extras(layer).ExtruderAreas;
        foreach (var (kind, area0, info) in parts)
        {
            // One piece per extruder area, carrying its id into the region's metrics.
            List<(int ext, List<ExPolygon> ar)> byExt = exts.Count > 1
                ? exts.Select(x => (x.Extruder, PolyOpsX.Intersect(area0, x.Areas))).ToList()
                : new() { (exts.Count == 1 ? exts[0].Extruder : -1, area0) };
            foreach (var (ext, area) in byExt) AddPieces(layer, kind, area, info, ext, rangeOv, mods);
        }
    }

    /// <summary>
    /// Order in which modifiers are applied; where they overlap, a later
    /// modifier's overrides are merged over an earlier one's.
    /// "first_wins": reverse declared order, so the first declared wins.
    /// "highest_density": ascending fill density, so the denser one wins.
    /// Anything else: declared order.
    /// </summary>
    internal static List<ModifierArea> OrderModifiers(List<ModifierArea> mods, string priority)
    {
        // A modifier without fill_density gets -1, so it sorts before every modifier that sets a
        // density.
        double Density(ModifierArea m) => Cfg.F(m.Overrides, "fill_density", -1);
        return priority switch
        {
            "first_wins" => mods.OrderByDescending(m => m.Order).ToList(),
            "highest_density" => mods.OrderBy(m => Density(m)).ThenBy(m => m.Order).ToList(),
            _ => mods.OrderBy(m => m.Order).ToList(),
        };
    }

    private static void AddPieces(LayerSlice layer, RegionKind kind, List<ExPolygon> area, RegionInfo? info,
        int ext, ConfigSet? rangeOv, List<ModifierArea> mods)
    {
        // This removes from the caller's list itself, not from a copy.
        area.RemoveAll(e => e.Area() < 1e-6);
        if (area.Count == 0) return;
        // Modifiers: each one splits every piece into the part inside it
        // (overrides merged) and the part outside it.
        var pieces = new List<(List<ExPolygon> area, ConfigSet? ov)> { (area, rangeOv) };
        foreach (var md in mods)
        {
            var next = new List<(List<ExPolygon>, ConfigSet?)>();
            foreach (var (ar, ov) in pieces)
            {
                var inside = PolyOpsX.Intersect(ar, md.Areas);
                var rest = PolyOpsX.Subtract(ar, md.Areas);
                // Empty pieces are dropped, so every modifier after this one only sees non-empty
                // areas.
                if (inside.Count > 0)
                    next.Add((inside, ov == null ? md.Overrides
                        : Named(ConfigSet.Merge(ov, md.Overrides), ov.Name + "+" + md.Name)));
                if (rest.Count > 0) next.Add((rest, ov));
            }
            pieces = next;
        }
        foreach (var (ar, ov) in pieces)
        {
            ar.RemoveAll(e => e.Area() < 1e-6);
            if (ar.Count == 0) continue;
            var r = new SliceRegion { Kind = kind, Overrides = ov };
            r.Areas.AddRange(ar);
            var m = info != null ? new Dictionary<string, double>(info.ToMetrics()) : new Dictionary<string, double>();
            if (ext >= 0) m["extruder"] = ext;
            if (m.Count > 0) r.Metrics = m;
            layer.Regions.Add(r);
        }
    }

    private static ConfigSet Named(ConfigSet c, string name) { c.Name = name; return c; }

    /// Fraction of the part's rim (outline and holes) lying within reach of
    /// the supporting area below, and the number of separate rim runs that
    /// touch it.
    private static (double fraction, int anchors) Anchoring(ExPolygon part, List<ExPolygon> below, double reach)
    {
        // Widened 0.02 beyond the classification reach, so rim lying exactly on the shadow's edge
        // still counts as anchored.
        var own = PolyOpsX.Offset(below, reach + 0.02);
        double tot = 0, on = 0;
        int anchors = 0;
        foreach (var ring in part.Holes.Prepend(part.Contour))
        {
            var pts = ring.Points;
            if (pts.Count < 2) continue;
            var loop = new List<Vec2>(pts) { pts[0] };      // close the ring for clipping
            double wholeLen = Poly2.Length(ring);
            tot += wholeLen;
            var inUs = PolyOps.ClipLines(new[] { loop }, own);
            double len = 0; var runs = 0;
            foreach (var seg in inUs)
            {
                double l = 0;
                for (int k = 1; k < seg.Count; k++) l += (seg[k] - seg[k - 1]).Length;
                // Clipped runs shorter than 1e-3 are ignored and add to neither length nor anchor
                // count.
                if (l < 1e-3) continue;
                len += l; runs++;
            }
            // A run through the ring's start point is split in two by the
            // clipping; count it once.
            if (runs >= 2 && inUs.Count >= 2 && IsNear(inUs, pts[0])) runs--;
            // A run covering the whole ring counts as at least one anchor.
            if (len >= wholeLen - 1e-3) runs = Math.Max(runs, 1);
            on += len; anchors += runs;
        }
        // Fraction of the total rim length, holes included; a part with no rim reports 0.
        return (tot > 0 ? on / tot : 0, anchors);
    }

    private static bool IsNear(List<List<Vec2>> segs, Vec2 p)
    {
        int hits = 0;
        foreach (var s in segs)
        {
            if (s.Count == 0) continue;
            if ((s[0] - p).Length >= 1e-3 && (s[^1] - p).Length >= 1e-3) continue;
            hits++;
        }
        return hits >= 2;
    }

    /// <summary>
    /// Cross-layer analysis, computed once and shared read-only. For graph
    /// surface layers it records the floor layer just below the first layer
    /// of each map (Floor), the floor's islands carried onto each layer
    /// (FloorOnLayer), and per floor layer the union of the bands of
    /// material resting on it (Ceiling).
    /// </summary>
    private sealed class Transitions
    {
        public int[] Floor = Array.Empty<int>();
        public List<ExPolygon>?[] FloorOnLayer = Array.Empty<List<ExPolygon>?>();
        public readonly Dictionary<int, List<ExPolygon>> Ceiling = new();
        private Box2 box;

        /// <summary>
        /// Band of a graph layer's field: the bounding box minus the region
        /// above the level k steps below this layer.
        /// </summary>
        public List<ExPolygon> Band(IReadOnlyList<LayerSlice> layers, int i, int k)
        {
            // Throws unless the layer is a graph surface. It is only reached through FloorSupport,
            // which needs FloorOnLayer to be set, and only graph layers with a floor get one.
            var g = (GraphSurface)layers[i].Surface;
            var hit = g.Field.RegionAboveZ(g.Level - k * g.LevelStep, g.DomainMinZ, box, 0.1);
            return PolyOpsX.Subtract(new List<ExPolygon> { Poly2.Rect(box) }, hit);
        }

        /// <summary>
        /// The floor's islands on this layer within the band k steps below,
        /// or null where there is no floor support.
        /// </summary>
        public List<ExPolygon>? FloorSupport(IReadOnlyList<LayerSlice> layers, int i, int k)
        {
            var own = FloorOnLayer[i];
            if (own == null || own.Count == 0) return null;
            return PolyOpsX.Intersect(own, Band(layers, i, k));
        }

        public static Transitions Build(IReadOnlyList<LayerSlice> layers, CancellationToken ct)
        {
            int L = layers.Count;
            var t = new Transitions { Floor = new int[L], FloorOnLayer = new List<ExPolygon>?[L] };
            // -1 means the layer has no floor.
            Array.Fill(t.Floor, -1);
            // First layer of each map, by reference identity.
            var start = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);

            // Bounding box of all islands, grown by 1 mm.
            var box = Box2.Empty;
            foreach (var lay in layers) foreach (var e in lay.Islands)
                    foreach (var p in e.Contour.Points) box = box.Include(p);
            // With no island points the box stays empty and every layer keeps Floor -1.
            if (box.IsEmpty) return t;
            box = box.Expand(1.0);
            t.box = box;

            for (int i = 0; i < L; i++)
            {
                // Only graph layers whose domain has a finite lower bound can have a floor.
                if (layers[i].Surface is not GraphSurface g || double.IsNegativeInfinity(g.DomainMinZ)) continue;
                // Layers are scanned bottom-up, so the first index seen for a map is its start.
                if (!start.TryGetValue(g.Map, out int s)) { s = i; start[g.Map] = i; }
                int prev = s - 1;
                if (prev >= 0)
                {
                    var up = layers[prev].Surface as LayerSurfaceBase;
                    // The layer below a map's start is its floor only if it belongs to a different
                    // map.
                    if (up == null || !ReferenceEquals(up.Map, g.Map)) t.Floor[i] = prev;
                }
            }

            // Pass 1 (parallel): per layer with a floor, its band of material
            // (own islands plus the next layer's when that shares the floor),
            // and the floor's islands carried onto it.
            var U = new List<ExPolygon>?[L];
            System.Threading.Tasks.Parallel.For(0, L, new System.Threading.Tasks.ParallelOptions { CancellationToken = ct }, i =>
            {
                int f = t.Floor[i];
                if (f < 0) return;
                var fp = new List<ExPolygon>(layers[i].Islands);
                // The next layer's islands are added when it rests on the same floor, so the band
                // also covers what sits just above.
                if (i + 1 < L && t.Floor[i + 1] == f)
                {
                    var up = Vertical(layers[i + 1].Islands, layers[i + 1].Surface, layers[i].Surface);
                    if (up != null) fp = PolyOpsX.Union(fp, up);
                }
                U[i] = PolyOpsX.Intersect(t.Band(layers, i, 1), fp);
                t.FloorOnLayer[i] = Vertical(layers[f].Islands, layers[f].Surface, layers[i].Surface);
            });

            // Pass 2 (serial): carry each band down onto its floor and merge.
            for (int i = 0; i < L; i++)
            {
                int f = t.Floor[i];
                if (f < 0) continue;
                var u = U[i];
                if (u == null || u.Count == 0) continue;
                var v = Vertical(u, layers[i].Surface, layers[f].Surface);
                // Serial because Ceiling is a plain dictionary. Bands of all layers on the same
                // floor accumulate by union.
                if (v != null)
                    t.Ceiling[f] = t.Ceiling.TryGetValue(f, out var have) ? PolyOpsX.Union(have, v) : PolyOps.Union(v);
            }
            return t;
        }

        private static List<ExPolygon>? Vertical(IReadOnlyList<ExPolygon> src, ILayerSurface from, ILayerSurface to)
        {
            // Between graph surfaces the islands are taken over as they are;
            // otherwise they are transferred between the surfaces.
            if (from is GraphSurface && to is GraphSurface) return src.ToList();
            return LayerTransfer.Transfer(src, from, to);
        }

        public List<ExPolygon>? Cover(IReadOnlyList<LayerSlice> layers, int j, int i)
        {
            var t = this;
            var cover = LayerTransfer.Transfer(layers[j].Islands, layers[j].Surface, layers[i].Surface);
            // Below this layer but above its floor: the floor's support in
            // the matching band also counts as cover.
            if (j < i && j > t.Floor[i])
            {
                // The step count i-j selects the band lying as far below as layer j.
                var fs = t.FloorSupport(layers, i, i - j);
                if (fs is { Count: > 0 }) cover = cover == null ? fs : PolyOpsX.Union(cover, fs);
            }
            if (j > i)
            {
                // Above: the first recorded ceiling between the two layers.
                var a = t.FirstAbove(i, j);
                if (a != null && t.Ceiling.TryGetValue(a.Value, out var c0))
                {
                    // A ceiling is stored on its floor layer, so it is carried onto layer i unless
                    // that floor is layer i itself.
                    var c = a.Value == i ? c0 : Vertical(c0, layers[a.Value].Surface, layers[i].Surface);
                    if (c != null) cover = cover == null ? c : PolyOpsX.Union(cover, c);
                }
            }
            return cover; // null = the transfer produced nothing
        }

        private int? FirstAbove(int i, int j)
        {
            var t = this;
            // The scan includes i and excludes j.
            for (int c = i; c < j; c++)
                if (t.Ceiling.ContainsKey(c)) return c;
            return null;
        }
    }
}
