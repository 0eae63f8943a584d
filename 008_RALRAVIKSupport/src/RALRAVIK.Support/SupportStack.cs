/*
 * Turns a part's slices and contact triangles into stacked 2-D support regions, one polygon list
 * per Z level. Levels picks the Z values, and Build must run next to fill Z, H, Solid, Top, Block
 * and the contact footprint F that the later steps read. Grown widens that footprint, and
 * NormalAreas sweeps it downward into per-layer support areas. Split then divides those areas into
 * top interface, bottom interface, transition and base regions and appends them to a caller's
 * list. Independent layers run in parallel, while steps where a layer depends on the one above
 * walk top-down in sequence.
 */
using System.Collections.Concurrent;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>The support solid as a stack of discrete layers; each layer's height is the distance to the level below it.</summary>
internal sealed class SupportStack
{
    private readonly SupportConfig _cfg;
    public List<ExPolygon>[]? KeepOut;
    public int K => Z.Length;
    public double[] Z = []; public double[] H = [];
    public List<ExPolygon>[] Solid = [], Top = [], Block = [], F = [];

    public SupportStack(SupportConfig cfg) { _cfg = cfg; }

    /// <summary>
    /// Planar surfaces supply the levels directly, each taken at its height over the origin and
    /// kept only above the bed and up to topZ; if none are left, levels are stepped evenly from the
    /// first layer.
    /// </summary>
    public static double[] Levels(SupportConfig cfg, SurfaceLocator loc, double topZ)
    {
        double bed = cfg.BedZ;
        if (!cfg.IndependentLayerHeight && loc.Count > 0 && loc.AllPlanar)
        {
            double[] planar = [.. Enumerable.Range(0, loc.Count).Select(i => loc[i].To3D(Vec2.Zero).Z).Where(z => z > bed + 1e-6 && z <= topZ + 1e-6).Distinct().OrderBy(z => z)];
            if (planar.Length != 0) return planar;
        }
        var zs = new List<double>();
        double first = cfg.RaftLayers > 0 ? cfg.LayerHeight : cfg.FirstLayerHeight;
        double h = Math.Max(0.02, cfg.StackLayerHeight);
        // With bed 0, first 0.2, step 0.2 and topZ 1.0, this gives 0.2, 0.4, 0.6, 0.8 and 1.0; the
        // 1e-6 slack keeps the last level despite drift from repeated addition, and rounding
        // removes that drift from the stored values.
        for (double z = bed + first; z <= topZ + 1e-6; z += h) zs.Add(Math.Round(z, 6));
        return [.. zs];
    }

    public void Build(PlanarSlicer slicer, double[] z, IReadOnlyList<Contact> contacts, CancellationToken ct, IReadOnlyList<Contact>? keepOut = null)
    {
        Z = z; int K2 = z.Length; H = new double[K2];
        // Layer 0 reaches down to the bed, so its height is measured from BedZ instead of from a
        // previous level.
        for (int i = 0; i < K2; i++) H[i] = i == 0 ? z[0] - _cfg.BedZ : z[i] - z[i - 1];
        Solid = new List<ExPolygon>[K2]; Top = new List<ExPolygon>[K2]; Block = new List<ExPolygon>[K2]; F = new List<ExPolygon>[K2];

        Parallel.For(0, K2, new ParallelOptions { CancellationToken = ct }, i =>
        {
            // Each layer samples the part just below its top, at its middle, and at its bottom
            // lowered by BottomZ; an area hit by any of these samples counts as occupied.
            var tz = slicer.Slice(z[i] - 1e-4);
            var dz = slicer.Slice(z[i] - H[i] / 2);
            var bz = slicer.Slice(z[i] - H[i] - _cfg.BottomZ + 1e-4);
            Top[i] = tz;
            Solid[i] = PolyOps.Union(tz.Concat(dz), bz);
            Block[i] = Solid[i].Count == 0 ? [] : Geo2.Grow(Solid[i], Math.Max(0, _cfg.XY), JoinStyle.Round);
        });

        F = Footprint(contacts, _cfg.TopZ, ct);
        if (keepOut is { Count: > 0 })
        {
            // Keep-out area that appears at layer i but not at i+1 joins the accumulator, which
            // then loses whatever Solid occupies there, so it carries downward only until the part
            // cuts it.
            var ko = Footprint(keepOut, 0, ct); var koLay = new List<ExPolygon>[K2]; var acc = new List<ExPolygon>();
            for (int i = K2 - 1; i >= 0; i--)
            {
                var diff = i + 1 < K2 ? PolyOps.Difference(ko[i], ko[i + 1]) : ko[i];
                if (!Geo2.Empty(diff)) acc = PolyOps.Union(acc, diff);
                if (Solid[i].Count > 0 && acc.Count > 0) acc = PolyOps.Difference(acc, Solid[i]);
                koLay[i] = acc;
            }
            Parallel.For(0, K2, i =>
            {
                if (koLay[i].Count == 0) return;
                Solid[i] = PolyOps.Union(Solid[i], koLay[i]);
                // Block is grown again because Solid has just changed.
                Block[i] = Geo2.Grow(Solid[i], Math.Max(0, _cfg.XY), JoinStyle.Round);
            });
            KeepOut = koLay;
        }
    }

    private List<ExPolygon>[] Footprint(IReadOnlyList<Contact> contacts, double gap, CancellationToken ct)
    {
        int K2 = Z.Length;
        double[] z = Z;
        var f = new List<ExPolygon>[K2]; var ordered = contacts.OrderByDescending(c => c.ZMax).ToArray(); var active = new List<ExPolygon>();
        for (int i = K2 - 1; i >= 0; i--)
        {
            ct.ThrowIfCancellationRequested();
            double zi = z[i] + gap - 1e-6;
            double zup = i + 1 < K2 ? z[i + 1] + gap - 1e-6 : double.PositiveInfinity;
            var inc = new List<Polygon2>();
            // Contacts are sorted by ZMax descending, so the first one at or below the threshold
            // ends the scan; one whose ZMin reaches the next layer's threshold was handled at a
            // higher layer.
            foreach (var t in ordered) { if (t.ZMax <= zi) break; if (t.ZMin >= zup) continue; var piece = Geo2.ClipAbove(t.A, t.B, t.C, zi); if (piece is not null) inc.Add(piece); }
            // The footprint only grows going down, since each layer keeps everything projected
            // from above and adds its new clipped pieces.
            active = inc.Count == 0 ? active : PolyOps.Union(active, PolyOps.Union(inc));
            f[i] = active;
        }
        return f;
    }

    public List<ExPolygon>[] Grown(double closing, double expansion)
    {
        int K2 = K; var g = new List<ExPolygon>[K2];
        Parallel.For(0, K2, i =>
        {
            var a = F[i];
            if (a.Count > 0 && closing > 0) a = PolyOps.Closing(a, closing);
            if (a.Count > 0 && expansion != 0) a = Geo2.Grow(a, expansion, JoinStyle.Round);
            g[i] = a;
        });
        return g;
    }

    public List<ExPolygon>[] NormalAreas(List<ExPolygon>[] g, CancellationToken ct)
    {
        int K2 = K; var s = new List<ExPolygon>[K2]; var above = new List<ExPolygon>();
        // With a line width of 0.4, the opening uses 0.04 and islands under 0.32 square units are
        // dropped.
        double eps = 0.1 * _cfg.SupportLineWidth, minArea = 2 * _cfg.SupportLineWidth * _cfg.SupportLineWidth;
        for (int k = K2 - 1; k >= 0; k--)
        {
            ct.ThrowIfCancellationRequested();
            // Only area that is new at this layer is added, and the accumulated region carries
            // downward until Block removes it, so support stops at the part plus its XY gap.
            var newBelow = k + 1 < K2 ? PolyOps.Difference(g[k], g[k + 1]) : g[k];
            if (!Geo2.Empty(newBelow)) above = PolyOps.Union(above, newBelow);
            if (Block[k].Count > 0 && above.Count > 0) above = PolyOps.Difference(above, Block[k]);
            above = Geo2.DropSmall(above.Count > 0 ? PolyOps.Opening(above, eps) : above, minArea);
            s[k] = above;
        }
        if (_cfg.BuildPlateOnly) PlateOnly(s);
        return s;
    }

    public void PlateOnly(List<ExPolygon>[] s)
    {
        // Walking upward, each layer keeps only what overlaps the kept layer below it, so support
        // that does not reach layer 0 is removed.
        for (int k = 1; k < K; k++) s[k] = s[k].Count == 0 || s[k - 1].Count == 0 ? [] : Geo2.DropSmall(PolyOps.Intersection(s[k], s[k - 1]), 0.001);
    }

    public void Split(List<ExPolygon>[] s, List<ExPolygon>[] g, List<ExPolygon>[]? roof, List<SupportLayer> outLayers)
    {
        int nt = _cfg.InterfaceTop, nb = _cfg.EffectiveInterfaceBottom;
        var top = new List<ExPolygon>[K];
        Parallel.For(0, K, i =>
        {
            if (roof is not null) { top[i] = roof[i]; return; }
            if (nt <= 0 || s[i].Count == 0) { top[i] = []; return; }
            // Because the footprint accumulates downward, removing the footprint nt layers up
            // leaves the area whose contact lies within the next nt layers; near the top of the
            // stack, the whole area counts as interface.
            top[i] = (i + nt < K && g[i + nt].Count > 0) ? PolyOps.Difference(s[i], g[i + nt]) : s[i];
        });

        var layers = new SupportLayer[K];
        Parallel.For(0, K, i =>
        {
            var layer = new SupportLayer { Index = i, Z = Z[i], Height = H[i] };
            var all = roof is null ? s[i] : PolyOps.Union(s[i], roof[i]);
            if (all.Count == 0) { layers[i] = layer; return; }
            layer.TopInterface.AddRange(top[i]);
            var rest = top[i].Count > 0 ? PolyOps.Difference(all, top[i]) : all;
            if (nb > 0 && rest.Count > 0)
            {
                var under = new List<ExPolygon>();
                // Bottom interface is the remaining area resting on part geometry in any of the nb
                // layers directly below.
                for (int j = Math.Max(0, i - nb); j < i; j++) under.AddRange(Solid[j]);
                if (under.Count > 0)
                {
                    var bs = Geo2.DropSmall(PolyOps.Intersection(rest, PolyOps.Union(under)), 0.001);
                    layer.BottomInterface.AddRange(bs);
                    if (bs.Count > 0) rest = PolyOps.Difference(rest, bs);
                }
            }
            if (_cfg.Transition && nt > 0 && i + 1 < K && top[i + 1].Count > 0 && rest.Count > 0)
            {
                var tr = Geo2.DropSmall(PolyOps.Intersection(rest, top[i + 1]), 0.001);
                layer.Transition.AddRange(tr);
                if (tr.Count > 0) rest = PolyOps.Difference(rest, tr);
            }
            layer.Base.AddRange(Geo2.DropSmall(rest, 0.001));
            layers[i] = layer;
        });
        // Layers are filled into an indexed array in parallel and appended afterward, so the
        // output stays in Z order.
        outLayers.AddRange(layers);
    }
}
