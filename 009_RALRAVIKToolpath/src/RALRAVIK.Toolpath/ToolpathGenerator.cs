using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;
using RALRAVIK.Toolpath.Infill;

namespace RALRAVIK.Toolpath;

/// <summary>The toolpath stage. Stateless apart from the last run's diagnostics
/// (per-phase timing, per-layer table-rotation estimate); per-layer parallelism inside, serial
/// cross-layer passes between. Pure geometry: no IO, no UI.</summary>
public sealed class ToolpathGenerator : IToolpathGenerator
{
    /// <summary>Island ordering switch handed to the emitter; false by default.</summary>
    public bool NaiveIslandOrder { get; set; }

    /// <summary>Degree of parallelism for the parallel phases.</summary>
    public int MaxDegreeOfParallelism { get; set; } = -1;

    private volatile IReadOnlyList<double> _cRot = Array.Empty<double>();
    public IReadOnlyList<double> LastCRotationDeg => _cRot;

    /// <summary>Holds one yaw for a layer: chooses the mean heading of the point directions
    /// (headings mod 180 deg, a direction is an unsigned grain), then projects every point
    /// direction onto that heading and renormalises it. Positions are untouched; a zero pair sum
    /// (directions cancel perfectly, e.g. crossed infill) leaves the layer as it is.</summary>
    internal static void HoldC(LayerToolpaths lt)
    {
        // These are doubled-angle sums (cos 2θ and sin 2θ, weighted by squared XY length), so
        // opposite directions reinforce instead of cancelling.
        double sc = 0, ss = 0;
        foreach (var p in lt.Paths)
            foreach (var pt in p.Points) { sc += pt.N.X * pt.N.X - pt.N.Y * pt.N.Y; ss += 2 * pt.N.X * pt.N.Y; }
        if (sc * sc + ss * ss < 1e-18) return;               // directions cancel: hold current yaw
        // Halving the doubled-angle heading gives the grain axis in (-90, 90] deg. For example,
        // directions at 30 and 210 deg both map to 60 deg, so psi is 30 deg.
        var psi = 0.5 * Math.Atan2(ss, sc);
        var c = Math.Cos(psi);
        var s = Math.Sin(psi);
        foreach (var p in lt.Paths)
        for (var k = 0; k < p.Points.Count; k++)
        {
            var n = p.Points[k].N;
            var along = n.X * c + n.Y * s;                   // signed grain projection (sign flip = 180 deg head twist)
            var m = new Vec3(along * c, along * s, n.Z);     // nearest direction with heading psi (length <= 1)
            var len = m.Length;
            // A horizontal direction perpendicular to psi projects to zero length and is left as
            // it was.
            if (len < 1e-12) continue;
            p.Points[k] = new PathPoint(p.Points[k].P, m / len);
        }
    }

    /// <summary>The yaw motion the toolpath asks of a table (C) axis: per layer the absolute
    /// heading change of the point directions, summed over consecutive points through
    /// continuous heading chains (sign flip = 180 deg head twist). Near-vertical directions
    /// are skipped. The chain continues across layers.</summary>
    public static List<double> EstimateCRotation(SlicedModel m)
    {
        var per = new List<double>();
        // Because the chain spans layers, the first tilted point of a layer counts its yaw from
        // the previous layer's last tilted point. Only the very first tilted point overall adds
        // nothing.
        var last = double.NaN;                               // signed fold chain continuity across layers
        var fold = Math.Sin(0.05 * Math.PI / 180);           // |direction . XY| below this = vertical: no C yaw to have
        foreach (var lt in m.Layers)
        {
            double sum = 0;
            foreach (var p in lt.Paths)
                foreach (var pt in p.Points)
                {
                    var n = pt.N;
                    // The test is scaled by n.Length, so directions need not be unit length. A
                    // layer with no tilted points reports 0.
                    if (Math.Sqrt(n.X * n.X + n.Y * n.Y) <= fold * n.Length) continue;
                    double h = -Math.Atan2(n.Y, n.X) * 180 / Math.PI;
                    if (!double.IsNaN(last))
                    {
                        // This shifts h by whole turns to the value nearest the previous heading.
                        // For example, last 350 and h -5 gives 355.
                        h += 360 * Math.Round((last - h) / 360);        // gimbal continuity
                        // If h is still more than 90 deg away, it is treated as the same grain
                        // reversed. For example, last 10 and h 170 becomes -10, adding 20 deg
                        // instead of 160.
                        if (Math.Abs(h - last) > 90) h += h < last ? 180 : -180;   // sign flip = 180 deg head twist
                        sum += Math.Abs(h - last);                      // table yaw this point asks of the C axis
                    }
                    last = h;
                }
            per.Add(sum);
        }
        return per;
    }

    /// <summary>Principal axis of the islands' second moments of area, in degrees. 0 when the
    /// total area is negligible or the moments are nearly isotropic.</summary>
    internal static double PrincipalAxisDeg(IEnumerable<ExPolygon> polys)
    {
        // Closed-form polygon moments (shoelace), no rasterisation.
        double a = 0, mx = 0, my = 0, xx = 0, yy = 0, xy = 0;
        foreach (var pg in polys)
            foreach (var r in Geo.Rings(pg))
                for (var n = 0; n < r.Count; n++)
                {
                    var p = r[n];
                    var q = r[(n + 1) % r.Count];
                    double cr = p.X * q.Y - q.X * p.Y;       // shoelace cross term
                    a += cr / 2;
                    mx += (p.X + q.X) * cr / 6;
                    my += (p.Y + q.Y) * cr / 6;
                    xx += (p.X * p.X + p.X * q.X + q.X * q.X) * cr / 12;
                    yy += (p.Y * p.Y + p.Y * q.Y + q.Y * q.Y) * cr / 12;
                    xy += (p.X * q.Y + 2 * p.X * p.Y + 2 * q.X * q.Y + q.X * p.Y) * cr / 24;
                }
        // Moments are signed by ring orientation. Dividing by a signed a keeps the centroid
        // correct for either overall winding.
        if (Math.Abs(a) < 1e-9) return 0;
        double gx = mx / a, gy = my / a;                     // area centroid
        // The parallel-axis shift moves the second moments from the origin to the centroid.
        double uxx = xx - a * gx * gx, uyy = yy - a * gy * gy, uxy = xy - a * gx * gy;
        double d = uxx - uyy;
        // Nearly isotropic moments: no preferred axis.
        if (Math.Sqrt(d * d + 4 * uxy * uxy) < 0.01 * Math.Abs(uxx + uyy)) return 0;
        // The result is in (-90, 90] deg.
        return 0.5 * Math.Atan2(2 * uxy, d) * 180 / Math.PI;
    }

    /// <summary>Small-area flow multiplier: linear interpolation of a (length, factor) sample
    /// table. At or below the smallest sample the first factor applies (never below 0); at or
    /// above the largest, unity.</summary>
    internal static double SmallAreaFactor(List<(double, double)> model, double len)
    {
        // An empty table means no scaling.
        if (model.Count == 0 || len >= model[^1].Item1) return 1.0;
        if (len <= model[0].Item1) return Math.Max(0.0, model[0].Item2);
        for (var i = 1; i < model.Count; i++)
            if (len <= model[i].Item1)
            {
                var (l0, f0) = model[i - 1];
                var (l1, f1) = model[i];
                // The samples are assumed sorted by ascending length. For example, with (2, 0.5)
                // and (10, 0.9), len 6 gives 0.7. The floor on the span guards duplicate lengths.
                return Math.Max(0.0, f0 + (f1 - f0) * (len - l0) / Math.Max(l1 - l0, 1e-9));
            }
        return 1.0;
    }

    public IReadOnlyDictionary<string, double> LastTimings => _timings;
    private volatile IReadOnlyDictionary<string, double> _timings = new Dictionary<string, double>();

    public SlicedModel Generate(IReadOnlyList<LayerSlice> layers, ConfigSet settings, IProgressSink? progress)
    {
        progress ??= NullProgress.Instance;
        var ct = progress.Token;
        var timings = new Dictionary<string, double>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double lastT = 0;
        // Each phase records the time elapsed since the previous report, not since start.
        void report(string phase) { var t = sw.Elapsed.TotalMilliseconds; timings[phase] = t - lastT; lastT = t; }

        var S = ToolpathSettings.From(settings);
        var model = new SlicedModel();

        // Per-object jobs, layers ordered by surface index. PARALLEL parts: per-layer wall
        // generation and per-layer infill.
        var objects = new List<ObjectJob>();
        int oi = 0;
        foreach (var grp in layers.GroupBy(l => l.ObjectId))
        {
            var list = grp.OrderBy(l => l.Surface.Index).ToList();
            var oj = new ObjectJob { Layers = new List<LayerJob>(), S = S, Config = settings, Index = oi++ };
            // Objects missing from the plate list fall back to their grouping order.
            int pi = S.PlateObjectIds.IndexOf(grp.Key);
            oj.PlateIndex = pi >= 0 ? pi : oj.Index;
            if (S.AlignInfill) oj.AlignAngle = PrincipalAxisDeg(list.SelectMany(l => l.Islands));
            oj.Classified = list.Any(l => l.Regions.Count > 0);
            Box2 ob = Box2.Empty;
            foreach (var l in list) foreach (var e in l.Islands) foreach (var p in e.Contour.Points) ob = ob.Include(p);
            oj.Center = ob.IsEmpty ? Vec2.Zero : ob.Center;
            for (var idx = 0; idx < list.Count; idx++)
            {
                var s = list[idx].Surface;
                var L = new LayerJob
                {
                    Slice = list[idx],
                    Idx = idx,
                    H = s.Thickness > 0 ? s.Thickness : 0.2,
                    First = s.Index == 0,
                    Planar = s.Kind == SurfaceKind.Planar
                };
                // Spiral applies above the bottom layers.
                L.Spiral = S.Spiral && idx >= S.SpiralBottomLayers;
                var b = Geo.Bounds(list[idx].Islands);
                L.Z = s.To3D(b.IsEmpty ? Vec2.Zero : b.Center).Z;
                oj.Layers.Add(L);
            }
            objects.Add(oj);
        }
        // Warn about non-canonical pattern names, then normalise the sparse infill pattern.
        Patterns.Canonical(S.Pattern, model.Warnings);
        Patterns.Canonical(S.TopPattern, model.Warnings);
        Patterns.Canonical(S.BottomPattern, model.Warnings);
        Patterns.Canonical(S.SolidPattern, model.Warnings);
        S.Pattern = Patterns.Canonical(S.Pattern, null);
        progress.Report("toolpath", 0, "walls");

        var jobs = objects.SelectMany(o => o.Layers.Select(L => (o, L))).ToList();
        // The floor of 1 keeps progress fractions finite when there are no layers.
        int total = Math.Max(jobs.Count, 1);

        // Per-layer walls (parallel).
        var popt = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = MaxDegreeOfParallelism };
        int done = 0;
        Parallel.ForEach(jobs, popt, t =>
        {
            LayerPrep.Run(t.o, t.L);
            // The counter is shared by parallel workers. Progress is reported every 16 layers.
            var d = System.Threading.Interlocked.Increment(ref done);
            if (d % 16 == 0) progress.Report("toolpath", 0.35 * d / total, "walls");
        });
        report("walls");

        // Cross-layer passes (serial per object).
        foreach (var o in objects)
        {
            // Bridges run per layer in parallel. Unions are then refreshed serially, both before
            // OnlyWhereNeeded and again after Combine.
            Parallel.ForEach(o.Layers, popt, L => CrossLayer.InternalBridges(o, L));
            foreach (var L in o.Layers) CrossLayer.RefreshUnions(L);
            CrossLayer.OnlyWhereNeeded(o);
            CrossLayer.Combine(o);
            foreach (var L in o.Layers) CrossLayer.RefreshUnions(L);
            switch (o.S.Pattern)
            {
                case "adaptivecubic":
                case "supportcubic":
                    // The base cell size is 3 × flow spacing / density, with density floored at
                    // 0.001. For example, spacing 0.45 and density 0.2 give d0 6.75, so ks is
                    // 6.75, 13.5, 27, 54.
                    double d0 = 3 * ToolpathSettings.FlowSpacing(o.S.InfillWidth, o.Layers.Count > 0 ? o.Layers.Average(l => l.H) : 0.2) / Math.Max(o.S.Density, 0.001);
                    var ks = Enumerable.Range(1, 4).Select(k => d0 * Math.Pow(2, k - 1)).ToArray();
                    CrossLayer.Zones(o, adaptive: o.S.Pattern == "adaptivecubic", ks, aboveOnly: o.S.Pattern == "supportcubic");
                    break;
                default:      // Gradual infill steps, when configured.
                    if (o.S.GradualSteps > 0)
                        CrossLayer.Zones(o, adaptive: false, Enumerable.Range(1, o.S.GradualSteps).Select(k => k * o.S.GradualStepHeight).ToArray(), aboveOnly: true);
                    break;
            }
            CrossLayer.LightningTrees(o, ct);
        }

        report("cross-layer");
        progress.Report("toolpath", 0.45, "infill");

        done = 0;
        Parallel.ForEach(jobs, popt, t =>
        {
            PathGen.Run(t.o, t.L);
            var d = System.Threading.Interlocked.Increment(ref done);
            if (d % 16 == 0) progress.Report("toolpath", 0.45 + 0.35 * d / total, "infill");
        });
        report("infill");

        // Ordering & assembly (serial, global state).
        var groups = BuildGroups(objects, S.ByObject);
        // Nozzle position, accumulated turn and tool carry from each group's emitter into the
        // next, so groups must be emitted serially in order.
        Vec2? cur = null;
        double netTurn = 0;
        int tool = 0;
        for (int gi = 0; gi < groups.Count; gi++)
        {
            ct.ThrowIfCancellationRequested();
            new Emitter(groups[gi], NaiveIslandOrder).Run(ref cur, ref netTurn, ref tool);
            if (gi % 32 == 0) progress.Report("toolpath", 0.8 + 0.1 * gi / Math.Max(groups.Count, 1), "ordering");
        }

        MultiMaterial.BuildTower(groups, S, objects.SelectMany(o => o.Layers.SelectMany(l => l.Slice.Islands)), model.Warnings);
        report("ordering");

        // Lift + volumetric (parallel per layer).
        var outLayers = new LayerToolpaths[groups.Count];
        // Each index writes only its own slot, so layer order follows group order whatever the
        // thread scheduling.
        Parallel.For(0, groups.Count, popt, gi =>
        {
            var G = groups[gi];
            var lt = new LayerToolpaths { Surface = G.Surface };
            foreach (var path in G.Paths)
            {
                if (path.Pts.Count < 2 && !(path.Closed && path.Pts.Count >= 3)) continue;
                foreach (var e in Lift.ToPaths(path, G.Surface))
                {
                    if (e.Points.Count < 2) continue;
                    if (path.Passthrough is null || e != path.Passthrough) // the passthrough keeps its own tool and object; other paths inherit from the chain
                    {
                        e.Tool = path.Tool;
                        e.ObjectIndex = path.Obj;
                    }
                    if (S.SmallAreaFlow && e.Role is PathRole.InfillSparseDense or PathRole.InfillSolid or PathRole.InfillGap or PathRole.PerimeterExternal)
                        e.FlowFactor *= SmallAreaFactor(S.SmallAreaModel, e.Length());
                    else if (e.ObjectIndex < 0) e.ObjectIndex = path.Obj;
                    lt.Paths.Add(e);
                }
            }
            // Hold the C yaw when every member layer of the group asks for it.
            if (G.Members.Count > 0 && G.Members.All(m => m.Layer.CHold)) HoldC(lt);
            outLayers[gi] = lt;
        });
        model.Layers.AddRange(outLayers);
        report("lift");
        // The estimate runs after HoldC, so held layers count only their held yaw.
        List<double> cRot = EstimateCRotation(model);
        double cSum = cRot.Sum();
        if (cSum > 0)
        {
            int ctilted = cRot.Count(c => c > 0);
            // IndexOf returns the first layer that has the largest yaw.
            int cmax = cRot.IndexOf(cRot.Max());
            model.Warnings.Add($"info: toolpath table (C) rotation estimate {cSum:F0} deg over {ctilted} tilted layers (mean {cSum / Math.Max(ctilted, 1):F0}, max {cRot[cmax]:F0} deg on layer {cmax})");
        }
        // Warnings are deduplicated and keep first-seen order: model, then object, then settings
        // warnings.
        foreach (var o in objects)
            foreach (var w in o.Warnings.Distinct())
                if (!model.Warnings.Contains(w)) model.Warnings.Add(w);
        foreach (var w in S.Warnings)
            if (!model.Warnings.Contains(w)) model.Warnings.Add(w);   // settings warnings ride through

        progress.Report("toolpath", 1, "done");
        // Diagnostics are published only when a run completes. A cancelled run leaves the previous
        // values, and each reference swap exposes a whole collection.
        _cRot = cRot.AsReadOnly();
        _timings = timings;
        return model;
    }

    private static List<LayerGroup> BuildGroups(List<ObjectJob> objects, bool byObject)
    {
        var groups = new List<LayerGroup>();
        // In by-object mode, each object layer is its own group, in object then layer order.
        if (byObject)
        {
            foreach (var o in objects)
                foreach (var L in o.Layers)
                {
                    var g = new LayerGroup { Surface = L.Surface };
                    g.Members.Add((o, L));
                    groups.Add(g);
                }
            return groups;
        }

        // Default: objects sharing a layer surface form ONE group in plate order.
        var byZ = new Dictionary<ILayerSurface, LayerGroup>(ReferenceEqualityComparer.Instance);
        foreach (var o in objects)
            foreach (var L in o.Layers)
            {
                if (!byZ.TryGetValue(L.Surface, out var g))
                {
                    g = new LayerGroup { Surface = L.Surface };
                    byZ[L.Surface] = g;
                    groups.Add(g);
                }
                g.Members.Add((o, L));
            }
        // Groups are ordered by surface index, with ties broken by the first member's Z. OrderBy
        // is stable, so remaining ties keep plate order.
        return groups.OrderBy(g => g.Surface.Index).ThenBy(g => g.Members[0].Layer.Z).ToList();
    }
}
