using System.Collections.Concurrent;
using Clipper2Lib;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Slicing.Engine;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing;

public sealed partial class Slicer : ISlicer
{
    private sealed record VolumeGroup(
        string Name, VolumeKind Kind, MeshData Mesh, ConfigSet? Overrides)
    {
        public int Extruder { get; init; } = -1;         // -1 = object default
        public double Order { get; init; }               // modifier ordering
    }

    private sealed record Family(
        ISliceMap Map, List<int> Layers);

    public IReadOnlyList<LayerSlice> Slice(ModelObject obj, LayerPlan plan,
        ConfigSet settings, IProgressSink progress)
    {
        var s = SlicingSettings.From(settings, SettingsUse.Slice);
        var ct = progress.Token;
        var surfaces = plan.Surfaces;
        int n = surfaces.Count;
        var result = new LayerSlice[n];
        if (n == 0) return result;

        // Foreign surfaces are sliced as planar at the height of To3D(0,0).
        var bases = new LayerSurfaceBase[n];
        var adapted = new bool[n];
        for (int i = 0; i < n; i++)
            if (surfaces[i] is LayerSurfaceBase b) bases[i] = b;
            else
            {
                // Such a surface keeps its index and thickness but is treated as planar at one
                // height; the warning at 170 reports it.
                bases[i] = new PlanarSurface(surfaces[i].Index,
                    surfaces[i].To3D(Vec2.Zero).Z, surfaces[i].Thickness);
                adapted[i] = true;
            }

        // Surfaces sharing a map share one mapped mesh per volume group.
        var families = new List<Family>();
        // Maps are grouped by instance, not by value equality.
        var bySurface = new Dictionary<ISliceMap, Family>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < n; i++)
        {
            if (!bySurface.TryGetValue(bases[i].Map, out var f))
            {
                bySurface[bases[i].Map] = f = new Family(bases[i].Map, new List<int>());
                families.Add(f);
            }
            f.Layers.Add(i);
        }

        // Volume groups.
        var groups = new List<VolumeGroup>();
        void Add(string nm, VolumeKind k, Func<ModelVolume, bool> pick, ConfigSet? ov,
            int extruder = -1, double order = 0)
        {
            var m = MeshData.FromVolumes(obj, pick);
            if (m.NT > 0) groups.Add(new VolumeGroup(nm, k, m, ov) { Extruder = extruder, Order = order });
        }
        var modelVols = obj.Volumes.Where(v => v.Kind == VolumeKind.ModelPart).ToList();
        // An extruder of 0 or less falls back to the object's extruder.
        int Ext(ModelVolume v) => v.Extruder > 0 ? v.Extruder : obj.Extruder;
        byte[]? Paint(string ch)    // this slicer's own channel layout
        {
            // Returns null when no model part carries a nonzero tag on this channel, so callers
            // can skip the channel entirely.
            if (!modelVols.Any(v => v.Paint.TryGetValue(ch, out var x) && x.Any(b => b != 0))) return null;
            // Tags are laid out per triangle, in the order of the model parts in obj.Volumes,
            // concatenated. A shorter array leaves its tail at zero and a longer one is cut to
            // that volume's triangle count.
            var one = new byte[modelVols.Sum(v => v.Mesh.Triangles.Count)];
            int o2 = 0;
            foreach (var v in modelVols)
            {
                if (v.Paint.TryGetValue(ch, out var x))
                    Array.Copy(x, 0, one, o2, Math.Min(x.Length, v.Mesh.Triangles.Count));
                o2 += v.Mesh.Triangles.Count;
            }
            return one;
        }

        Add("model", VolumeKind.ModelPart, v => v.Kind == VolumeKind.ModelPart, null);
        // Parts that print with different extruders are also sliced one by one.
        if (modelVols.Select(Ext).Distinct().Count() > 1)
            for (int i = 0; i < modelVols.Count; i++)
            { var v = modelVols[i]; Add($"volume {i}", VolumeKind.ModelPart, x => x == v, null, Ext(v), i); }
        Add("negative", VolumeKind.NegativePart, v => v.Kind == VolumeKind.NegativePart, null);
        int order = 0;
        foreach (var v in obj.Volumes.Where(v => v.Kind == VolumeKind.ModifierMesh))
        { var o = Cfg.F(v.Overrides!, "modifier_order", order); Add(v.Name, VolumeKind.ModifierMesh, x => x == v, v.Overrides, -1, o); order++; }
        Add("enforcers", VolumeKind.SupportEnforcer, v => v.Kind == VolumeKind.SupportEnforcer, null);
        Add("blockers", VolumeKind.SupportBlocker, v => v.Kind == VolumeKind.SupportBlocker, null);

        // Slab paint from the *same mesh walk* as the sectioning below, so a
        // slab boundary and the contour it touches see identical floats.
        var mmuTags = Paint("mmu");
        var seamTags = Paint("seam");
        var supportTags = Paint("support");
        var mmuSegs = new List<(byte Color, Vec2 A, Vec2 B)>[n];
        var seamSegs = new List<(byte Value, Vec2 A, Vec2 B)>[n];

        var loops = new List<ChainedLoop>[groups.Count][];
        // Sectioning ticks once per layer for each group, and the islands and regions passes below
        // each tick once per layer, hence groups·n + 2n. With 3 groups and 10 layers the total is
        // 50.
        long total = (long)groups.Count * n + 2L * n, done = 0;
        var gate = new object();
        void Ticked(string stage)
        {
            // Ticked runs inside Parallel.For, so the counter is advanced atomically and Report
            // calls are serialized; only every 16th tick and the last one are reported.
            long d = Interlocked.Increment(ref done);
            if (d % 16 == 0 || d == total)
            { lock (gate) progress.Report("slicing", (double)d / total, stage); }
        }

        // Warnings collected while sectioning.
        var nonManifoldScans = new List<string>();

        for (int gi = 0; gi < groups.Count; gi++)
        {
            loops[gi] = new List<ChainedLoop>[n];
            var grp = groups[gi];
            foreach (var f in families)
            {
                ct.ThrowIfCancellationRequested();
                // Sectioner receives the levels in ascending order; the loop at 132 maps each
                // result back to its layer index through ord.
                int[] ord = f.Layers.OrderBy(i => bases[i].SliceLevel).ToArray();
                double[] lv = ord.Select(i => bases[i].SliceLevel).ToArray();
                // The mapped mesh is rebuilt for every group and family pair.
                var mm = MappedMesh.Build(grp.Mesh, f.Map, s.NonplanarTolerance, ct);
                if (mm.BudgetHit)
                    lock (nonManifoldScans) nonManifoldScans.Add(
                        $"{grp.Name}: non-planar refinement hit the triangle budget ({f.Map.Describe()})");
                int opened;
                var sections = Sectioner.Section(mm, lv, s.ClosingRadius, ct,
                    () => Ticked(grp.Name), out opened);
                for (int li = 0; li < ord.Length; li++)
                    loops[gi][ord[li]] = sections[li];
                // Open contours are reported only for model parts.
                if (opened > 0 && grp.Kind == VolumeKind.ModelPart)
                    lock (nonManifoldScans) nonManifoldScans.Add(
                        $"{opened} open contour(s) dropped in family {f.Map.Describe()}");
                // Paintable patches: sectioned ONLY in the model's own walk so a
                // slab boundary and the contour that grew it see identical floats.
                // Cylindrical families are not painted.
                if (gi == 0 && grp.Name == "model" && f.Map is not CylinderField)
                {
                    void SectionTags(byte[]? ts, List<(byte, Vec2, Vec2)>[] into, bool zero)
                    {
                        if (ts == null) return;
                        var t = Sectioner.Tagged(mm, lv,
                            (src) => src < ts.Length ? ts[src] : (byte)0, zero, ct);
                        for (int li = 0; li < ord.Length; li++)
                            into[ord[li]] = t[li].Select(x => (x.Item1,
                                bases[ord[li]].UVFromMapped(x.Item2.X, x.Item2.Y),
                                bases[ord[li]].UVFromMapped(x.Item3.X, x.Item3.Y))).ToList();
                    }
                    SectionTags(mmuTags, mmuSegs, true);
                    SectionTags(seamTags, seamSegs, false);
                }
            }
        }

        // Bounding box of the model parts, for the domain clip.
        var meshBox = Box2.Empty;
        foreach (var g in groups.Where(g => g.Kind == VolumeKind.ModelPart))
            for (int i = 0; i < g.Mesh.NV; i++) meshBox = meshBox.Include(new Vec2(g.Mesh.X[i], g.Mesh.Y[i]));
        // With no model vertices a zero-size box is used; otherwise the box gets a margin of 1 on
        // each side.
        meshBox = meshBox.IsEmpty ? new Box2(Vec2.Zero, Vec2.Zero) : meshBox.Expand(1);

        // Islands per layer, in parallel over layers.
        var islandsOf = new List<ExPolygon>[n];
        Parallel.For(0, n, new ParallelOptions { CancellationToken = ct }, i =>
        {
            var b = bases[i];
            var ls = new LayerSlice { Surface = surfaces[i], ObjectId = obj.Id };
            if (adapted[i]) ls.Warnings.Add("surface is not a RALRAVIK.Slicing surface: sliced as planar at To3D(0,0).z");

            var islands = new List<ExPolygon>();
            // Islands start empty when there is no "model" group; negative parts then subtract
            // from nothing.
            if (groups.Count > 0 && loops[0] != null && groups[0].Name == "model")
            {
                var ml = loops[0][i];
                if (ml != null && ml.Count > 0) islands = ToRegion(ml, b, s.Fill);
            }
            for (int gi = 0; gi < groups.Count; gi++)
            {
                if (groups[gi].Kind != VolumeKind.NegativePart) continue;
                var ml = loops[gi][i];
                if (ml != null && ml.Count > 0)
                    islands = PolyOpsX.Subtract(islands, ToRegion(ml, b, FillMode.Regular));
            }
            if (islands.Count > 0 && (s.XySize != 0 || s.XyHole != 0))
                islands = Compensate(islands, s.XySize, s.XyHole, b);
            // The compensation tapers linearly to zero. With 0.2 over 3 layers it gives 0.2, 0.133
            // and 0.067 on layers 0, 1 and 2.
            if (islands.Count > 0 && surfaces[i].Index < s.ElephantFootLayers && s.ElephantFoot > 0)
                islands = ElephantFoot(islands, s.ElephantFoot
                    * (1 - (double)surfaces[i].Index / s.ElephantFootLayers), ls, b);

            if (b.HasDomain && islands.Count > 0)
                islands = PolyOpsX.Intersect(islands, DomainRegion(b, meshBox, s));
            if (islands.Count > 0 && s.Resolution > 0)
                islands = PolyOps.Simplify(islands, s.Resolution);
            if (islands.Count > 0 && s.Polyholes)
                islands = Polyholes(islands, s.PolyholeThreshold, s.PolyholeTwisted, surfaces[i].Index, ls);
            // Slivers under 1e-6 area left by the clip and simplify steps are dropped.
            islands.RemoveAll(e => e.Area() < 1e-6);
            islandsOf[i] = islands;
            result[i] = ls; Ticked("islands"); return;
        });

        // This must run after every layer's islands exist, because it writes into the layer below
        // from the layer above.
        if (s.OverhangPrintable)
            MakeOverhangPrintable(bases, islandsOf, s, result);

        // Direct per-facet paint (its own channel layout) pushed to its slab.
        var modelMesh = groups.Count > 0 && groups[0].Name == "model" ? groups[0].Mesh : null;
        Parallel.For(0, n, new ParallelOptions { CancellationToken = ct }, i =>
        {
            var b = bases[i];
            var ls = result[i];
            var ext = SliceAnnotations.Extras(ls);
            var islands = islandsOf[i];

            ls.Islands.AddRange(islands);
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var grp = groups[gi];
                var ml = loops[gi][i];
                if (ml == null || ml.Count == 0) continue;
                switch (grp.Kind)
                {
                    case VolumeKind.ModifierMesh:
                    {
                        // Modifier areas are clipped to this layer's islands, and empty results
                        // are not added.
                        var r = PolyOpsX.Intersect(ToRegion(ml, b, FillMode.Regular), islands);
                        if (r.Count > 0)
                            ext.Modifiers.Add(new ModifierArea(grp.Name,
                                grp.Overrides ?? new ConfigSet(grp.Name), r, grp.Order));
                        break;
                    }
                    case VolumeKind.SupportEnforcer:
                        ls.SupportEnforcers.AddRange(ToRegion(ml, b, FillMode.Regular)); break;
                    case VolumeKind.SupportBlocker:
                        ls.SupportBlockers.AddRange(ToRegion(ml, b, FillMode.Regular)); break;
                }
            }
            if (supportTags != null && modelMesh != null)
            {
                var (en, bl) = Segmentation.SlabPaint(modelMesh, supportTags, b);
                ls.SupportEnforcers.AddRange(en);
                ls.SupportBlockers.AddRange(bl);
            }
            // This slicer's own tagged channel, pushed to its layer's slab.
            var seam = seamSegs[i];
            if (seam != null)
                foreach (var (v, a, c) in seam)
                    (v == 1 ? ext.SeamEnforced : ext.SeamBlocked).Add((a, c));
            if (islands.Count > 0)
                ext.ExtruderAreas.AddRange(Segment(islands, groups, loops, i, b, obj.Extruder, mmuSegs[i], s));
            Ticked("regions"); return;
        });
        // Sectioning warnings for the whole object go on the first layer only.
        if (nonManifoldScans.Count > 0 && result.Length > 0)
            result[0].Warnings.AddRange(nonManifoldScans);
        progress.Report("slicing", 1, $"{n} layers");
        return result;
    }

    private static List<ExtruderArea> Segment(List<ExPolygon> islands, List<VolumeGroup> groups,
        List<ChainedLoop>[][] loops, int i, LayerSurfaceBase b, int objectExtruder,
        List<(byte Color, Vec2 A, Vec2 B)>? mmu, SlicingSettings s)
    {
        // Model parts with their own extruder claim their area, the last
        // group first; overlapping claims of one extruder are merged and the
        // remainder is left to the object's extruder.
        var byExt = new Dictionary<int, List<ExPolygon>>();
        void Put(int p, List<ExPolygon> a)
        {
            if (a.Count == 0) return;
            // The union runs only when the key already has area.
            byExt[p] = byExt.TryGetValue(p, out var e) ? PolyOpsX.Union(e, a) : a;
        }
        var painted = new List<ExPolygon>();
        // The "model" group has Extruder −1 and is skipped. Later per-part groups claim first, so
        // where parts overlap the higher-numbered volume keeps the area.
        for (int gi = groups.Count - 1; gi >= 0; gi--)
        {
            if (groups[gi].Kind != VolumeKind.ModelPart || groups[gi].Extruder < 0) continue;
            var ml = loops[gi][i];
            if (ml == null || ml.Count == 0) continue;
            var part = PolyOpsX.Subtract(PolyOpsX.Intersect(
                ToRegion(ml, b, FillMode.Regular), islands), painted);
            Put(groups[gi].Extruder, part);
            painted = PolyOpsX.Union(painted, part);
        }
        Put(objectExtruder, PolyOpsX.Subtract(islands, painted));

        // Brush strokes overlay the extruder *underneath* and subtract from it.
        if (mmu != null && mmu.Count > 0)
            foreach (var (color, area) in Segmentation.PaintRegions(islands, mmu, s.MmuMaxWidth))
            {
                foreach (var k in byExt.Keys.ToList())
                    byExt[k] = PolyOpsX.Subtract(byExt[k], area);
                // Paint color c lands under key c − 1, so color 1 goes to key 0. Existing claims
                // are cut first so that areas do not overlap.
                Put(color - 1, area);
            }

        // Areas are ordered by extruder key, and empty ones are dropped before interlocking.
        var slices = byExt.Where(kv => kv.Value.Count > 0).OrderBy(kv => kv.Key)
            .Select(kv => new ExtruderArea(kv.Key, kv.Value)).ToList();
        // Optional interlocking, then the overlap between extruder areas.
        if (s.Interlocking)
            Segmentation.Interlock(slices, islands, b.Index, s.InterlockWidth, s.InterlockDepth,
                s.InterlockLayers, s.InterlockAvoid);
        // Overlap runs after interlocking, so it sees the interlocked shapes.
        Segmentation.Overlap(slices, islands, s.MmuOverlap);
        slices.RemoveAll(a => a.Areas.Count == 0);
        return slices;
    }

    /// <summary>Polyholes: a hole with at least six points whose every vertex lies
    /// within `threshold` of its mean radius around the centroid becomes a regular
    /// polygon with `round(4r)` sides (at least 3) circumscribing that radius; with
    /// `twisted` the polygon is turned by π/n on odd layers. If any hole changed,
    /// the islands are re-unioned.</summary>
    internal static List<ExPolygon> Polyholes(List<ExPolygon> islands, double threshold,
        bool twisted, int layerIndex, LayerSlice? ls = null)
    {
        int modified = 0;
        foreach (var ex in islands)
            for (int h = 0; h < ex.Holes.Count; h++)
            {
                var pts = ex.Holes[h].Points;     // CCW = hole
                if (pts.Count < 6) continue;
                // The hole is reversed into a contour so Centroid gets the orientation it takes
                // for solids.
                var c = Poly2.Centroid(new[]
                {
                    new ExPolygon { Contour = new Polygon2(pts.AsEnumerable().Reverse()) }
                });
                double r = pts.Average(p => (p - c).Length);
                if (r <= 0 || pts.Max(p => Math.Abs((p - c).Length - r)) > threshold) continue;
                // sides = round(4r), at least 3, and R = r / cos(π/sides) puts the flats on the
                // mean radius. For r = 2 this gives 8 sides and R ≈ 2.165.
                int sides = Math.Max(3, (int)Math.Round(4.0 * r));
                double R = r / Math.Cos(Math.PI / sides);
                double phase = twisted && layerIndex % 2 == 1 ? Math.PI / sides : 0;
                var hole = new Polygon2();
                // Walking k downward emits the points in the same orientation as the hole being
                // replaced.
                for (int k = sides - 1; k >= 0; k--) // CCW points, CW orientation (input convention)
                {
                    double a = phase + 2 * Math.PI * k / sides;
                    hole.Points.Add(new Vec2(c.X + R * Math.Cos(a), c.Y + R * Math.Sin(a)));
                }
                ex.Holes[h] = hole;
                modified++;
            }
        // The union runs only when some hole was replaced; otherwise the input list is returned as
        // is.
        return modified <= 0 ? islands : PolyOps.Union(islands);
    }

    /// <summary>Planar layers on the plain planar field, walked from the highest
    /// down: each layer's islands, shrunk by `w = t·tan(θ)`, are added to the layer
    /// below, except where that layer has holes larger than the hole size limit.
    /// The added area is reported as a warning on the first layer.</summary>
    private static void MakeOverhangPrintable(LayerSurfaceBase[] bases,
        List<ExPolygon>[] islands, SlicingSettings s, LayerSlice[] result)
    {
        var planarLayers = Enumerable.Range(0, bases.Length)
            .Where(i => bases[i] is PlanarSurface && bases[i].Map == PlanarField.Instance)
            .OrderBy(i => bases[i].Level).ToList();
        // At 45° the factor is 1, so a 0.2 thick layer is shrunk by 0.2 before it is added below.
        double grow = Math.Tan(s.OverhangPrintableAngle * Math.PI / 180);
        double area = 0;
        // The walk goes from top to bottom, so fill added to a layer is itself shrunk and carried
        // further down. The lowest layer only receives fill.
        for (int k = planarLayers.Count - 1; k >= 1; k--)
        {
            int t = planarLayers[k], b = planarLayers[k - 1];
            if (islands[t].Count == 0) continue;
            var shrunk = PolyOpsX.Offset(islands[t], -bases[t].Thickness * grow);
            if (shrunk.Count == 0) continue;
            if (s.OverhangPrintableHoleSize > 0) // cone exemption around big holes
            {
                // Holes have negative signed area, so −SignedArea is their size. They are reversed
                // into solids so they can be subtracted.
                var holes = islands[b].SelectMany(e => e.Holes)
                    .Where(hh => -hh.SignedArea() > s.OverhangPrintableHoleSize)
                    .Select(hh => new ExPolygon { Contour = new Polygon2(hh.Points.AsEnumerable().Reverse()) })
                    .ToList();
                if (holes.Count > 0) shrunk = PolyOpsX.Subtract(shrunk, holes);
            }
            double before = Poly2.Area(islands[b]);
            islands[b] = PolyOpsX.Union(islands[b], shrunk);
            // The area is summed across layers, so one region carried down several layers is
            // counted on each of them.
            area += Poly2.Area(islands[b]) - before;
        }
        if (area > 1e-6 && result.Length > 0)
            result[0].Warnings.Add($"make_overhang_printable: {area:0.#} mm2 (summed over layers) of cone fill added under overhangs");
    }

    /// <summary>Chained loops → union of their polygons (even-odd when asked);
    /// CloseHoles drops every hole and re-unions.</summary>
    internal static List<ExPolygon> ToRegion(List<ChainedLoop> loops, LayerSurfaceBase b, FillMode fill)
    {
        // A cylindrical surface's loops are folded back onto one period.
        List<ExPolygon> region;
        if (b is CylindricalSurface cyl)
            region = FoldPeriodic(loops, cyl, fill);
        else
        {
            // Loops with fewer than 3 points cannot form an area and are skipped.
            region = PolyOps.Union(loops.Where(l => l.Points.Count >= 3).Select(l =>
                    new Polygon2(l.Points.Select(p => b.UVFromMapped(p.X, p.Y)))),
                fill == FillMode.EvenOdd);
        }

        if (fill == FillMode.CloseHoles)
        {
            foreach (var e in region) e.Holes.Clear();
            // Clearing the holes can leave islands that overlap, so they are re-unioned when there
            // are two or more.
            region = region.Count > 1 ? PolyOps.Union(region) : region;
        }
        return region;
    }

    /// <summary>The island clip region. Cylinder: the unrolled wall strip of width 2πR,
    /// from the domain's lower bound (or −10000) up to 10000. Otherwise a box covering
    /// the mesh, on a graph surface with a lower bound replaced by the field's region
    /// above that bound, then clipped to the domain's outer and inner radius.</summary>
    internal static List<ExPolygon> DomainRegion(LayerSurfaceBase b, Box2 box, SlicingSettings s)
    {
        if (b is CylindricalSurface cyl)
        {
            // The strip spans −πR to πR, a width of 2πR.
            double half = Math.PI * cyl.Radius;
            double z0 = double.IsNegativeInfinity(b.DomainMinZ) ? -10000 : b.DomainMinZ;
            return new List<ExPolygon> { Poly2.Rect(new Box2(new Vec2(-half, z0), new Vec2(half, 10000))) };
        }
        var reg = new List<ExPolygon> { Poly2.Rect(box) };     // box covers the whole mesh
        if (b is GraphSurface g && !double.IsNegativeInfinity(b.DomainMinZ))
            reg = g.Field.RegionAboveZ(b.SliceLevel, b.DomainMinZ, box, Math.Max(0.05, s.NonplanarTolerance * 10));
        if (!double.IsPositiveInfinity(b.DomainMaxRadius))
            reg = PolyOpsX.Intersect(reg, new List<ExPolygon> { Poly2.Disc(b.DomainCenter, b.DomainMaxRadius, 1e-3) });
        if (b.DomainMinRadius > 0)
            reg = PolyOpsX.Subtract(reg, new List<ExPolygon> { Poly2.Disc(b.DomainCenter, b.DomainMinRadius, 1e-3) });
        return reg;
    }

    internal static List<ExPolygon> Compensate(List<ExPolygon> islands, double contour,
        double hole, LayerSurfaceBase? b = null)
    {
        var grown = new List<ExPolygon>();
        foreach (var ex in islands)
        {
            var outer = OffsetSolids(new List<Polygon2> { ex.Contour }, contour, b);
            if (ex.Holes.Count == 0) { grown.AddRange(outer); continue; }
            var inner = OffsetSolids(ex.Holes
                .Select(h => new Polygon2(h.Points.AsEnumerable().Reverse())).ToList(), hole, b);
            grown.AddRange(PolyOpsX.Subtract(outer, inner));
        }
        return grown.Count > 1 ? PolyOps.Union(grown) : grown;
    }

    /// <summary>Offsets solid outlines by `d`; on surfaces that are not
    /// isometric the offset follows the surface's own metric.</summary>
    private static List<ExPolygon> OffsetSolids(List<Polygon2> solids, double d,
        LayerSurfaceBase? b)
    {
        // A zero offset, or no outlines, returns the outlines unchanged.
        if (d == 0 || solids.Count == 0)
            return solids.Select(p => new ExPolygon { Contour = p }).ToList();
        if (!Isometric(b))
            return MetricOffset.OffsetSolids(solids, d, b!.Metric);
        return PolyOps.Offset(solids.Select(p => new ExPolygon { Contour = p }), d);
    }

    private static bool Isometric(LayerSurfaceBase? b)
        => b == null || b.Kind is SurfaceKind.Plane or SurfaceKind.Cylinder;

    /// <summary>Islands the shrink would cut below 30% of their area are left unshrunk.</summary>
    private static List<ExPolygon> ElephantFoot(List<ExPolygon> islands, double efc, LayerSlice ls,
        LayerSurfaceBase? b = null)
    {
        var result = new List<ExPolygon>();
        foreach (var ex in islands)
        {
            // The contour shrinks by efc and the holes grow by efc. An island of area 10 that
            // would drop below 3 is kept unshrunk.
            var shrunk = Compensate(new List<ExPolygon> { ex }, -efc, efc, b);
            if (Poly2.Area(shrunk) < 0.3 * ex.Area())
            { result.Add(ex); ls.Warnings.Add("elephant_foot_compensation skipped on a narrow island"); }
            else result.AddRange(shrunk);
        }
        return result;
    }
}
