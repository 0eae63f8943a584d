/*
 * Turns one sliced layer of an object into toolpath chunks. For each island, Run first
 * post-processes the wall loops: fuzzy jitter, overhang classes, curl flags, direction, speed and
 * the outer loop each belongs to. It then turns thin walls, beads, overhang arcs and gap-fill axes
 * into paths, and on non-spiral layers fills the sparse, solid, skin and bridge areas and adds
 * ironing. Every fill goes through AddPatternChunks, which picks a planning route from the pattern
 * and the layer's geometry, calls the private Run overload to get Specs, and maps them back into
 * UV. Results accumulate on IslandWork and LayerJob. After all islands, support paths are
 * converted and, on spiral layers, the loop to spiralise is taken out of the largest island.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;
using RALRAVIK.Toolpath.Infill;

namespace RALRAVIK.Toolpath;

/// <summary>
/// Holds no state of its own; each pass writes its output into the IslandWork, LayerJob or
/// ObjectJob it is given.
/// </summary>
internal static class PathGen
{
    // Radial fill families on a tilted development are planned per 15° sector.
    private const double RadialSectorDeg = 15;

    /// <summary>
    /// Per island the order is fixed: walls, then thin walls and gap fill, then (except on spiral
    /// layers) fills, ironing and SkinAreas. Supports run once per layer, and PickSpiral runs last
    /// because it needs the finished wall loops.
    /// </summary>
    public static void Run(ObjectJob o, LayerJob L)
    {
        var S = o.S;
        // Overhang detection: the outline of the layer below, and a map from this layer's UV into the
        // lower layer's UV (down the nozzle axis by the local thickness) when either layer is tilted.
        SegmentGrid lower = null;
        Func<Vec2, Vec2> toLower = null;
        // With no layer below, on the first layer, or with detection off, lower stays null.
        // ProcessLoops then classifies overhangs only where a region metric supplies the degree.
        if (L.Idx > 0 && !L.First && S.DetectOverhangWall)
        {
            var below = o.Layers[L.Idx - 1];
            var prev = below.Slice.Islands;
            // An empty layer below leaves lower null rather than building an empty grid.
            if (prev.Count > 0) lower = SegmentGrid.FromExPolygons(prev);
            // toLower is only built when a tilted surface is involved; with two planar layers it
            // stays null.
            if (L.Tilted || below.Tilted)
            {
                var surf = L.Surface; var lowS = below.Surface;
                // Lifts the UV point to 3D, steps back along the nozzle axis by the local layer
                // thickness, and projects the result onto the lower surface. On a planar layer
                // with thickness 0.2 this lands 0.2 below the point.
                toLower = p =>
                {
                    var axis = surf.NozzleAxis(p);
                    return lowS.ToUV(surf.To3D(p) - axis * surf.ThicknessAt(p));
                };
            }
        }
        // Curling: edges of the previous layer that stick out past the layer before it. Wall edges
        // passing near them are flagged.
        SegmentGrid curl = null;
        // Curl flags need this layer and the two below it to be planar, so the UV outlines of all
        // three can be compared directly.
        if (S.SlowdownCurled && L.Idx >= 2 && L.Planar && o.Layers[L.Idx - 1].Planar && o.Layers[L.Idx - 2].Planar)
        {
            var prevI = o.Layers[L.Idx - 1].Slice.Islands;
            var growth = o.Layers[L.Idx - 2].Slice.Islands;
            if (prevI.Count > 0 && growth.Count > 0)
            {
                var gridC = SegmentGrid.FromExPolygons(growth);
                // Margin an edge must clear beyond the outline two layers down; an external width
                // of 0.45 gives 0.1125.
                double near = 0.25 * S.WidthFor(PathRole.ExternalPerimeter);
                var segs = new List<(Vec2 A, Vec2 B, int Si)>();
                foreach (var ex in prevI)
                    foreach (var ring in Geo.Rings(ex))
                    {
                        // Densified first so that each edge's midpoint stands for a short piece of
                        // the outline rather than a long side.
                        var dv = Geo.Densify(ring, 0.5, true);
                        for (int i = 0; i < dv.Count; i++)
                        {
                            // The index wraps so the closing edge from the last point back to the
                            // first is tested too.
                            var a = dv[i]; var b = dv[(i + 1) % dv.Count];
                            var mid = Geo.Lerp(a, b, 0.5);
                            // An edge counts as curling when its midpoint lies outside the layer
                            // two below and at least `near` from its outline; the 1e9 radius lets
                            // the search run without a practical distance limit.
                            if (!gridC.Inside(mid) && gridC.Nearest(mid, 1e9, out _, out _) >= near)
                                segs.Add((a, b, 0));
                        }
                    }
                // When no edge qualifies, curl stays null and ProcessLoops skips the curl pass.
                if (segs.Count > 0) curl = new SegmentGrid(segs);
            }
        }
        foreach (var iw in L.Islands)
        {
            ProcessLoops(o, L, iw, lower, toLower, curl);
            ThinAndGap(o, L, iw);
            // Spiral layers keep only walls, thin walls and gap fill; infill, ironing and skin
            // areas are skipped.
            if (L.Spiral) continue;
            Fills(o, L, iw);
            Ironing(o, L, iw);
            // Skin is the union of top and bottom areas, but bottom areas are left out on layer
            // index 0.
            iw.SkinAreas = PolyOps.Union(iw.Fill[FillKind.Top]
                .Concat(L.Idx > 0 ? iw.Fill[FillKind.Bottom] : new List<ExPolygon>()));
        }
        Supports(o, L);
        if (L.Spiral) PickSpiral(o, L);
    }

    /// <summary>
    /// Adjusts each wall loop in place: jitter, overhang classes, curl flags, direction, speed,
    /// flow, height and corner angles. A second pass assigns every loop to the depth-0 loop it lies
    /// nearest to.
    /// </summary>
    private static void ProcessLoops(ObjectJob o, LayerJob L, IslandWork iw,
        SegmentGrid? lower, Func<Vec2, Vec2>? toLower = null, SegmentGrid? curl = null)
    {
        // n is the surface index, used as the layer number for speeds, the fuzz seed and the
        // odd/even overhang reversal.
        var S = o.S; int n = L.Surface.Index;
        // Regions carrying an overhang metric (unsupported fraction or overhang angle) supply the
        // overhang degree directly instead of measuring it against the layer below.
        var metricRegions = L.Slice.Regions.Where(r => r.Metrics != null
            && (r.Metrics.ContainsKey("unsupported_fraction") || r.Metrics.ContainsKey("overhang_angle"))
            && r.Areas.Count > 0).Select(r => (SegmentGrid.FromExPolygons(r.Areas), r.Metrics)).ToList();
        // Returns an overhang degree in [0, 1] for a point inside a metric region, or null outside
        // all of them; the first region in list order that contains the point answers.
        Func<Vec2, double, double?>? measure = metricRegions.Count > 0
            ? (p, w) =>
            {
                foreach (var (gi, gl) in metricRegions)
                    if (gi.Inside(p))
                    {
                        // A stored unsupported fraction takes precedence over an overhang angle in
                        // the same region.
                        if (gl.TryGetValue("unsupported_fraction", out double uf)) return Math.Clamp(uf, 0, 1);
                        // Degree is layer height times tan(angle) over the wall width, with the
                        // angle capped at 89° to keep tan finite. For example 45°, H 0.2, width
                        // 0.4 gives 0.5, and 60° gives 0.866.
                        if (gl.TryGetValue("overhang_angle", out double ang))
                            return Math.Clamp(L.H * Math.Tan(Math.Clamp(ang, 0, 89) * Math.PI / 180) / w, 0, 1);
                    }
                return null;
            }
            : null;
        // Non-planar layers are classified through projection; this flag is passed straight to
        // Overhangs.Classify.
        bool viaProj = !L.Planar;
        for (int i = 0; i < iw.Loops.Count; i++)
        {
            var wl = iw.Loops[i];
            // Depth 0 covers both the outer contour and the outermost hole outlines; IsHole
            // separates them in the fuzz modes below.
            bool outer = wl.Depth == 0;
            // Fuzzy skin (randomised outer perimeter). Deliberately before the overhang pass so the
            // overhang classification sees the jittered points.
            bool fuzz = S.Fuzzy switch
            {
                FuzzyMode.External => outer && !wl.IsHole,
                FuzzyMode.All => outer,
                FuzzyMode.AllWalls => true,
                _ => false
            };
            // The seed depends only on layer, island and loop index, so the same loop is jittered
            // identically on every run. For example n 10, island 2, loop 3 gives 79190 + 262 + 3 =
            // 79455.
            if (fuzz && (!L.First || S.FuzzyFirstLayer) && !L.Spiral)
            {
                // The pre-jitter points are kept so the per-point widths can be transferred onto
                // the new point list.
                var beforeF = wl.Pts;
                wl.Pts = FuzzySkin.Apply(wl.Pts, closed: true, S, L.Surface, unchecked(n * 7919L + iw.Index * 131 + i));
                wl.W = WidthMap.Remap(beforeF, wl.W, wl.Pts); // re-derive variable widths on the jittered points
                wl.Fuzzed = true;
            }
            // Classify may return a different point list, so widths are remapped from the old
            // points. EdgeBin then holds one class per edge of the new list.
            if ((lower != null || measure != null) && !L.First && S.DetectOverhangWall)
            {
                var before = wl.Pts;
                var (pts, classes, maxOv) = Overhangs.Classify(wl.Pts, wl.Width, lower, L.Metric, measure,
                    viaProj, toLower);
                wl.Pts = pts; wl.EdgeBin = classes; wl.MaxOverhang = maxOv;
                wl.W = WidthMap.Remap(before, wl.W, wl.Pts);
            }
            if (curl != null)
            {
                // Each edge's midpoint is tested against the curling edges within span, the larger
                // of the loop width and the external width.
                int zn = wl.Pts.Count;
                double span = Math.Max(wl.Width, S.WidthFor(PathRole.ExternalPerimeter));
                for (int k = 0; k < zn; k++)
                {
                    var mid = Geo.Lerp(wl.Pts[k], wl.Pts[(k + 1) % zn], 0.5);
                    if (curl.Nearest(mid, span, out _, out _) <= span)
                    {
                        // The curl bit is OR-ed into an existing class array, which is created if
                        // missing. It is only set when the array has one entry per point; an array
                        // of another length is left as it is.
                        wl.EdgeBin ??= new int[zn];
                        if (wl.EdgeBin.Length == zn) wl.EdgeBin[k] |= WallLoop.CurlFlag;
                    }
                }
            }
            bool ccw = Geo.SignedArea(wl.Pts) > 0;
            // With "cw" a counter-clockwise loop (positive signed area) is reversed, and with
            // "ccw" a clockwise one; any other setting keeps each loop as found.
            bool shouldBeCW = S.WallDirection == "cw" ? ccw : S.WallDirection == "ccw" ? !ccw : false;
            // On odd layers, loops whose largest overhang exceeds the threshold flip that
            // decision, so they alternate direction from layer to layer.
            if (S.OverhangReverse && (n & 1) == 1 && wl.MaxOverhang > S.OverhangReverseThreshold) shouldBeCW = !shouldBeCW;
            if (shouldBeCW) ReverseLoop(wl);
            var role = outer ? PathRole.ExternalPerimeter : PathRole.Perimeter;
            wl.Speed = S.SpeedFor(role, n);
            var len = Geo.Length(wl.Pts);
            // A loop counts as small when it is no longer than the circumference of a circle of
            // SmallPerimRadius; a radius of 6.5 gives a limit of 40.84.
            if (S.SmallPerimRadius > 0 && len <= 2 * Math.PI * S.SmallPerimRadius)
            {
                wl.Small = true;
                wl.Speed = Math.Min(wl.Speed, S.SmallPerimSpeed);
            }
            wl.Flow = L.First ? S.FirstLayerFlow : 1.0; wl.Height = L.H;
            // The corner window is 1.5 nozzle diameters but at least 0.3; a 0.4 nozzle gives 0.6.
            wl.Angles = Seams.CornerAngles(wl.Pts, wl.MaterialLeft, Math.Max(S.Nozzle * 1.5, 0.3));
        }
        // Group is the index of a depth-0 loop: depth-0 loops point at themselves, and deeper
        // loops take the host with the smallest squared distance to their sampled points. Group
        // stays -1 when there is no host.
        var hosts = Enumerable.Range(0, iw.Loops.Count).Where(i => iw.Loops[i].Depth == 0).ToList();
        for (int i = 0; i < iw.Loops.Count; i++)
        {
            var wl = iw.Loops[i];
            if (wl.Depth == 0) { wl.Group = i; continue; }
            double best = double.MaxValue; int bi = -1;
            // About eight sample points per loop; 100 points gives step 12 and samples 0, 12, …,
            // 96.
            int step = Math.Max(1, wl.Pts.Count / 8);
            foreach (int hi in hosts)
            {
                var h = iw.Loops[hi].Pts; double d = double.MaxValue;
                for (int k = 0; k < wl.Pts.Count; k += step)
                    for (int m = 0; m < h.Count; m++)
                        d = Math.Min(d, Geo.PointSegDist2(wl.Pts[k], h[m], h[(m + 1) % h.Count], out _));
                if (d < best) { best = d; bi = hi; }
            }
            wl.Group = bi;
        }
    }

    /// <summary>
    /// Reverses a closed loop and keeps per-point widths, per-edge classes and the material side
    /// consistent; it is shared with other passes through internal access.
    /// </summary>
    internal static void ReverseLoop(WallLoop wl)
    {
        int n = wl.Pts.Count; wl.Pts.Reverse(); wl.W?.Reverse();
        if (wl.EdgeBin != null)
        {
            var b = new int[n];
            // For n 5, new edge 0 takes original edge 3. New edge 4 takes ((−1 % 5) + 5) % 5 = 4,
            // the closing edge, which keeps its index because its endpoints swap places.
            for (int i = 0; i < n; i++) b[i] = wl.EdgeBin[((n - 2 - i) % n + n) % n]; // reversed edge j ← orig (n-2-j)
            wl.EdgeBin = b;
        }

        // Walking the other way puts the material on the opposite side.
        wl.MaterialLeft = !wl.MaterialLeft;
    }

    /// <summary>
    /// Turns the island's thin walls, beads and overhang arcs into ThinChunks and its gap-fill axes
    /// into GapChunks, all with first-layer flow applied when relevant.
    /// </summary>
    private static void ThinAndGap(ObjectJob o, LayerJob L, IslandWork iw)
    {
        var S = o.S; int n = L.Surface.Index;
        double flow = L.First ? S.FirstLayerFlow : 1.0;
        double wo = S.WidthFor(PathRole.ExternalPerimeter, L.First), wi = S.WidthFor(PathRole.Perimeter, L.First);
        double so = ToolpathSettings.FlowSpacing(wo, L.H), si = ToolpathSettings.FlowSpacing(wi, L.H);
        foreach (var tp in iw.ThinWalls)
        {
            // The width cap is the external width plus half of both spacings; wo 0.45 with
            // spacings 0.40 and 0.42 gives 0.86. The bead floor only applies with Arachne.
            var path = VariableWidth(tp, PathRole.ExternalPerimeter, L.Metric, L.H, S.MinFeatureSize,
                wo + 0.5 * (so + si), S.Arachne ? S.MinBeadWidth : 0);
            if (path == null) continue;
            path.Speed = S.SpeedFor(PathRole.ExternalPerimeter, n);
            path.Flow = flow; path.Island = iw.Index;
            iw.ThinChunks.Add(new PathChunk(path, true) { Island = iw.Index });
        }
        foreach (var bd in iw.Beads)
        {
            var role = bd.Depth == 0 ? PathRole.ExternalPerimeter : PathRole.Perimeter;
            // bd.W must be non-empty, since Average throws on an empty sequence.
            var path = new Path2 { Role = role, Pts = bd.Pts, W = bd.W, Width = bd.W.Average(), Height = L.H,
                Speed = S.SpeedFor(role, n), Flow = flow, Island = iw.Index };
            iw.ThinChunks.Add(new PathChunk(path, true) { Island = iw.Index });
        }
        if (iw.OverhangArcs.Count > 0)
        {
            double owid = S.WidthFor(PathRole.Perimeter, L.First);
            // All arcs of the island share one width, speed and fan value and are emitted together
            // in a single chunk.
            double osp = S.EnableOverhangSpeed ? S.OverhangSpeed[4] : S.SpeedFor(PathRole.Perimeter, n);
            double? fan = S.OverhangFan && S.OverhangFanSpeed >= 0 ? S.OverhangFanSpeed : null;
            var ohs = iw.OverhangArcs.Select(a => new Path2 { Role = PathRole.Overhang, Pts = new(a), Width = owid, Height = L.H,
                Speed = osp, Flow = flow, Fan = fan, Island = iw.Index }).ToList();
            iw.ThinChunks.Add(new PathChunk(ohs, false) { Island = iw.Index });
        }
        foreach (var t in iw.GapFill)
        {
            var path = VariableWidth(t, PathRole.GapFill, L.Metric, L.H, S.MinFeatureSize, 2 * si, 0);
            if (path == null) continue;
            path.Speed = S.SpeedFor(PathRole.GapFill, n);
            path.Flow = flow; path.Island = iw.Index;
            iw.GapChunks.Add(new PathChunk(path, true) { Island = iw.Index });
        }
    }

    /// <summary>
    /// Builds a variable-width path from a medial-axis polyline without modifying it. A closed
    /// input gets its first point appended. Fewer than two points yields null.
    /// </summary>
    private static Path2? VariableWidth(ThickPolyline t, PathRole role, SurfaceMetric? metric,
        double height, double minW, double maxW, double minBead)
    {
        var pts = new List<Vec2>(t.P); var w = new List<double>(t.W);
        if (t.Closed && pts.Count > 2) { pts.Add(pts[0]); w.Add(w[0]); }
        if (pts.Count < 2) return null;
        int m = pts.Count;
        // Each width is scaled by the metric's stretch across the local path direction, then clamped
        // between the minimum feature size and the largest allowed width.
        for (int i = 0; i < m; i++)
        {
            double scale = w[i];
            if (metric != null)
            {
                // Direction is a central difference, one-sided at the ends.
                var dir = pts[Math.Min(i + 1, m - 1)] - pts[Math.Max(i - 1, 0)];
                if (dir.Length > 1e-9) scale *= metric.Perp(pts[i], dir);
            }
            // minBead is the Arachne floor only.
            w[i] = Math.Clamp(Math.Max(scale, minBead), minW, Math.Max(maxW, minBead));
        }
        return new Path2 { Role = role, Pts = pts, W = w, Width = w.Average(), Height = height };
    }

    /// <summary>
    /// Shared pattern context; spacing is always derived from width and height through FlowSpacing.
    /// </summary>
    private static PatternContext Ctx(ObjectJob o, LayerJob L, double width, double height,
        double density, double angle, bool noAlt) => new()
    {
        Surface = L.Surface, Layer = L.Surface.Index, Z = L.Z,
        Spacing = ToolpathSettings.FlowSpacing(width, height),
        Width = width, Density = density, AngleDeg = angle, NoAlternate = noAlt,
        Center = o.Center, Planar = L.Planar, Resolution = o.S.Resolution,
    };

    /// <summary>
    /// Fills sparse areas first, with override regions carved out, then solid, bottom and top skin
    /// with one shared angle, then bridges. All output goes to FillChunks.
    /// </summary>
    private static void Fills(ObjectJob o, LayerJob L, IslandWork iw)
    {
        var S = o.S; int n = L.Surface.Index;
        var sparse = iw.Fill[FillKind.Sparse];
        if (sparse.Count > 0)
        {
            // Each override region takes its overlap with what remains and removes it, so an area
            // covered by several regions is filled once, by the first in list order.
            foreach (var r in L.Slice.Regions) if (r.Kind == RegionKind.SparseInfill && r.Overrides != null)
            {
                var part = PolyOps.Intersection(sparse, r.Areas);
                if (part.Count == 0) continue;
                sparse = PolyOps.Difference(sparse, r.Areas);
                FillSparse(o, L, iw, part, o.For(r.Overrides), L.H);
            }
            FillSparse(o, L, iw, sparse, S, L.H);
        }
        // The combined stack is filled at CombinedHeight instead of the layer height.
        if (iw.SparseCombined.Count > 0) FillSparse(o, L, iw, iw.SparseCombined, S, iw.CombinedHeight); // infill_every_layers stack
        // For example SolidAngle 45, layer 3, rotation 90 and no alignment gives 315.
        double off = S.SolidAngle + n * S.SolidRotate + o.AlignAngle;
        FillSolid(o, L, iw, iw.Fill[FillKind.Solid], PathRole.SolidInfill, S.SolidPattern, off, 1.0);
        FillSolid(o, L, iw, iw.Fill[FillKind.Bottom], PathRole.BottomSurface, S.BottomPattern, off, S.BottomFlow);
        FillSolid(o, L, iw, iw.Fill[FillKind.Top], PathRole.TopSurface, S.TopPattern, off, S.TopFlow);
        FillBridge(o, L, iw, iw.Fill[FillKind.Bridge], false);
        FillBridge(o, L, iw, iw.Fill[FillKind.InternalBridge], true);
    }

    /// <summary>The effective sparse pattern/angle for a layer — shared with the internal-bridge pass,
    /// which lays its lines across the sparse infill of the layer below.</summary>
    internal static (string Pattern, double Angle) SparseLayout(ObjectJob o, LayerJob L)
    {
        // Mirrors the angle choice in FillSparse, but reads region settings from LayerPrep, so a
        // caller can ask for another layer's layout.
        var S = LayerPrep.RegionSettingsFor(o, L, FillKind.Sparse);
        int n = L.Surface.Index;
        string pat = Patterns.Canonical(L.Tilted && S.NonPlanarPattern != "same" ? S.NonPlanarPattern : S.Pattern);
        bool indexed = S.InfillAngles.Length > 0;
        // The double modulo keeps the index non-negative; n −1 with three angles selects index 2.
        double baseAng = indexed ? S.InfillAngles[((n % S.InfillAngles.Length) + S.InfillAngles.Length) % S.InfillAngles.Length] : S.FillAngle;
        double angle = baseAng + o.AlignAngle;
        var ctx = Ctx(o, L, S.WidthFor(PathRole.InternalInfill, L.First), L.H, S.Density, angle, indexed);
        return (pat, Patterns.LayerAngle(pat, ctx));
    }

    /// <summary>The infill of one sparse region (`S` is already that region's settings).</summary>
    private static void FillSparse(ObjectJob o, LayerJob L, IslandWork iw, List<ExPolygon> area,
        ToolpathSettings S, double height)
    {
        // Empty areas and zero or negative density produce nothing.
        if (area.Count == 0 || S.Density <= 0) return;
        // S (region) decides pattern, width, density, angles and anchors; So (object) decides
        // speed, first-layer flow and simplification.
        var So = o.S;                                // object-level settings (resolution, speed, first-layer flow)
        int n = L.Surface.Index;
        string pat = Patterns.Canonical(L.Tilted && S.NonPlanarPattern != "same" ? S.NonPlanarPattern : S.Pattern);
        double w = S.WidthFor(PathRole.InternalInfill, L.First);   // infill_extrusion_width
        double speed = So.SpeedFor(PathRole.InternalInfill, n);
        double flow = L.First ? So.FirstLayerFlow : 1.0;
        bool indexed = S.InfillAngles.Length > 0;
        double baseAng = indexed ? S.InfillAngles[((n % S.InfillAngles.Length) + S.InfillAngles.Length) % S.InfillAngles.Length] : S.FillAngle;
        double angle = baseAng + o.AlignAngle;
        var ctx = Ctx(o, L, w, height, S.Density, angle, indexed);
        // FillSparse can run several times per island, so the last region processed sets this
        // flag.
        iw.RandomStart = S.RandomizeStart;
        // infill_wall_count: inset rings along the fill contour; the pattern fills what is left inside.
        if (S.InfillWallCount > 0)
        {
            // The first ring sits half a spacing inside and each further ring one spacing deeper.
            // With count 2 and spacing 0.4 the rings lie at 0.2 and 0.6 and the pattern area
            // shrinks by 0.8, leaving half a spacing to the last ring.
            double step = ctx.Spacing;
            var ring = L.Ops.Offset(area, -step / 2);
            for (int k = 0; k < S.InfillWallCount && ring.Count > 0; k++)
            {
                foreach (var e in ring) foreach (var rr in Geo.Rings(e))
                    if (rr.Count >= 3)
                        iw.FillChunks.Add(new LoopChunk(new Path2 { Role = PathRole.InternalInfill,
                            Pts = Geo.Simplify(rr, So.Resolution, true), Closed = true, Width = w, Height = height,
                            Speed = speed, Flow = flow, Island = iw.Index }) { Island = iw.Index });
                ring = L.Ops.Offset(ring, -step);
            }
            area = L.Ops.Offset(area, -S.InfillWallCount * step);
            if (area.Count == 0) return;
        }
        if (pat == "lightning")                      // lightning: the layer's precomputed tree lines, clipped to the area
        {
            if (L.Lightning == null || L.Lightning.Count == 0) return;
            // Clipped pieces of 0.2 or less are dropped.
            foreach (var line in PolyOps.ClipLines(L.Lightning, area))
                if (line.Count >= 2 && Geo.Length(line, false) > 0.2)
                    iw.FillChunks.Add(new PathChunk(new Path2 { Role = PathRole.InternalInfill, Pts = line,
                        Width = w, Height = height, Speed = speed, Flow = flow, Island = iw.Index }) { Island = iw.Index });
            return;
        }
        // Zoning needs at least two zones; otherwise the plain fill below is used.
        if ((pat == "adaptivecubic" || pat == "supportcubic" || S.GradualSteps > 0) && L.Zones.Count > 1)
        {
            // Density zones: each zone is its own pattern fill.
            int depth = L.Zones.Count;
            for (int z = 0; z < depth; z++)
            {
                // Zone z gets area ∩ Zones[z] minus Zones[z+1], and zone 0 starts from the whole
                // area.
                var part = z == 0 ? area : PolyOps.Intersection(area, L.Zones[z]);
                if (z + 1 < depth && part.Count > 0 && L.Zones[z + 1].Count > 0) part = PolyOps.Difference(part, L.Zones[z + 1]);
                if (part.Count == 0) continue;
                var zc = Ctx(o, L, w, height, S.Density, angle, indexed);
                // cubic family densifies by level; the rest halve the density per zone
                if (pat == "adaptivecubic" || pat == "supportcubic") zc.Level = z;
                else zc.Density = S.Density / Math.Pow(2, z);
                AddPatternChunks(iw.FillChunks, part, pat, zc, PathRole.InternalInfill, w, height, speed, flow, S.AnchorMax, S.AnchorLength, S.ConnectLines, S.InfillMultiplier, iw.Index, o, L);
            }
            return;
        }
        AddPatternChunks(iw.FillChunks, area, pat, ctx, PathRole.InternalInfill, w, height, speed, flow,
            S.AnchorMax, S.AnchorLength, S.ConnectLines, S.InfillMultiplier, iw.Index, o, L);
    }

    /// <summary>
    /// Solid fills always use density 1 and no alternation, anchors of at least three spacings,
    /// line connection on and multiplier 1.
    /// </summary>
    private static void FillSolid(ObjectJob o, LayerJob L, IslandWork iw, List<ExPolygon> area,
        PathRole role, string pattern, double angle, double flowFactor)
    {
        if (area.Count == 0) return;
        var S = o.S; int n = L.Surface.Index;
        if (L.Tilted && S.NonPlanarSolidPattern != "same") pattern = S.NonPlanarSolidPattern;
        pattern = Patterns.Canonical(pattern);
        double w = S.WidthFor(role, L.First);   // solid_infill_extrusion_width / top / bottom
        double speed = S.SpeedFor(role, n);
        // For example TopFlow 0.95 with first-layer flow 1.1 gives 1.045.
        double flow = flowFactor * (L.First ? S.FirstLayerFlow : 1.0);
        var ctx = Ctx(o, L, w, L.H, 1.0, angle, true);
        // Skin outlines: inset contours of the top/bottom area; the raster fills what is left inside.
        if (S.SkinOutlineCount > 0 && role != PathRole.SolidInfill)
        {
            double step = ctx.Spacing;
            var inset = L.Ops.Offset(area, -step / 2);
            for (int k = 0; k < S.SkinOutlineCount && inset.Count > 0; k++)
            {
                foreach (var e in inset) foreach (var rr in Geo.Rings(e))
                    if (rr.Count >= 3)
                        iw.FillChunks.Add(new LoopChunk(new Path2 { Role = role,
                            Pts = Geo.Simplify(rr, S.Resolution, true), Closed = true, Width = w, Height = L.H,
                            Speed = speed, Flow = flow, Island = iw.Index }) { Island = iw.Index });
                inset = L.Ops.Offset(inset, -step);
            }
            area = L.Ops.Offset(area, -S.SkinOutlineCount * step);
            if (area.Count == 0) return;
        }
        AddPatternChunks(iw.FillChunks, area, pattern, ctx, role, w, L.H, speed, flow,
            Math.Max(S.AnchorMax, 3 * ctx.Spacing), 0, true, 1, iw.Index, o, L);
    }

    /// <summary>
    /// Each connected bridge area is planned separately with its own angle, always as aligned
    /// rectilinear lines with angleInUv set.
    /// </summary>
    private static void FillBridge(ObjectJob o, LayerJob L, IslandWork iw, List<ExPolygon> area, bool internalBridge)
    {
        if (area.Count == 0) return;
        var S = o.S; int n = L.Surface.Index;
        // Thick bridges use a round bead: width nozzle × √BridgeFlow, height equal to width, and
        // spacing equal to width. Nozzle 0.4 with BridgeFlow 0.81 gives 0.36. The flow factor then
        // moves into the geometry, so flow stays 1.
        double w = S.ThickBridges ? S.Nozzle * Math.Sqrt(S.BridgeFlow) : S.WidthFor(PathRole.BridgeInfill, L.First);
        double height = S.ThickBridges ? w : L.H;
        double flow = (S.ThickBridges ? 1.0 : S.BridgeFlow) * (L.First ? S.FirstLayerFlow : 1.0);
        double spacing = S.ThickBridges ? w : ToolpathSettings.FlowSpacing(w, L.H);
        double speed = S.SpeedFor(PathRole.BridgeInfill, n, internalBridge);
        double? fan = S.BridgeFan >= 0 ? S.BridgeFan : null;
        var below = L.Idx > 0 ? o.Layers[L.Idx - 1].Slice.Islands : new List<ExPolygon>();
        foreach (var comp in area)
        {
            var part = new List<ExPolygon> { comp };
            double angle;
            if (internalBridge)
            {
                // Internal bridges are oriented against the sparse infill of the layer below.
                var (pat, ang) = L.Idx <= 0 ? ("", S.FillAngle) : SparseLayout(o, o.Layers[L.Idx - 1]);
                angle = Bridges.InternalBridgeAngle(pat, ang);
            }
            else angle = Math.Abs(S.BridgeAngle) > 1e-9 ? S.BridgeAngle
                : Bridges.DetectAngle(part, below, spacing, out _, OneSided(L, comp));   // anchors on only one side point the bridge across them
            var ctx = new PatternContext { Surface = L.Surface, Layer = n, Z = L.Z,
                Spacing = spacing, Width = w, Density = S.BridgeDensity, AngleDeg = angle, NoAlternate = true,
                Center = o.Center, Planar = true, Resolution = S.Resolution };
            var chunks = new List<Chunk>();
            AddPatternChunks(chunks, part, "alignedrectilinear", ctx, PathRole.BridgeInfill, w,
                height, speed, flow, 3 * spacing / S.BridgeDensity, 0, true, 1, iw.Index, o, L, true);
            // Only open-path chunks receive the bridge fan; loop chunks keep theirs.
            foreach (var ch in chunks) if (ch is PathChunk pc)
                foreach (var p in pc.Paths) p.Fan = fan;
            iw.FillChunks.AddRange(chunks);
        }
    }

    /// <summary>For a region's combined bridge: does one of its anchors sit wholly on a single side? null
    /// when no internal-bridge region with anchor data covers at least half of it.</summary>
    private static bool? OneSided(LayerJob L, ExPolygon comp)
    {
        // Absolute area makes the half-coverage test independent of ring orientation.
        double compArea = Math.Abs(comp.Area());
        foreach (var r in L.Slice.Regions)
            if (r.Metrics != null && r.Kind is RegionKind.InternalBridge or RegionKind.InternalBridgeSolid
                && r.Metrics.TryGetValue("anchors", out double code)
                && PolyOps.Area(PolyOps.Intersection(new[] { comp }, r.Areas)) >= 0.5 * compArea)
                return code < 1.5;
        return null;
    }

    /// <summary>Emits the fill paths of one region/role: concentric rings with their gap fill, cubic
    /// families on curved layers with compensated widths, developable layers planned piece by piece
    /// in their flat frame (radial families per angular sector), and other curved layers with spacing
    /// and widths scaled by the mean transverse stretch.</summary>
    public static void AddPatternChunks(List<Chunk> outp, List<ExPolygon> area, string pattern,
        PatternContext ctx, PathRole role, double width, double height, double speed, double flow,
        double anchorMax, double anchorLen, bool connect, int multiplier, int island, ObjectJob o,
        LayerJob? L = null, bool angleInUv = false)
    {
        // With no layer, metric is null and plain offsets are used, so the planar branch handles
        // it.
        var metric = L?.Metric;
        var ops = L?.Ops ?? MOps.Plain;

        Path2 mk(List<Vec2> pts, bool closed, List<double>? w) => new()
        {
            Role = role, Pts = pts, Closed = closed, Width = width, Height = height,
            Speed = speed, Flow = flow, Island = island, W = w,
        };
        // Maps each generated path back to UV, drops results shorter than two points, and scales
        // flow by the spec's factor. Closed specs become one LoopChunk per path, while open ones
        // share one PathChunk.
        void emit(Spec spec, Func<Vec2, Vec2> back, bool identity, Func<List<Vec2>, List<double>>? widths)
        {
            var built = new List<Path2>();
            foreach (var pts in spec.Paths)
            {
                var mapped = Development.MapBack(pts, back, identity);
                if (mapped.Count < 2) continue;
                var np = mk(mapped, spec.Closed, widths?.Invoke(mapped));
                np.Flow = flow * spec.FlowScale;
                built.Add(np);
            }
            if (built.Count == 0) return;
            if (spec.Closed)
                foreach (var np in built) outp.Add(new LoopChunk(np) { Island = island });
            else
                outp.Add(new PathChunk(built, true) { Island = island });
        }
        // Fills one developable piece as a fan of wedges around the cone apex. Each wedge is a
        // separate planar fill along its bisector.
        void planSector(Development.Piece piece, Development dev)
        {
            // For example cos(a) 0.5 gives span π and sw ≈ 0.1309 over 24 sectors. On odd layers
            // sector 0 covers [0, 0.0654] and sector 24 covers [3.076, π]. On even layers sector
            // 24 collapses to zero width and is skipped.
            double span = 2 * Math.PI * dev.Cone.CosA;                  // the polar chart spans 2π·cos(a)
            int sectors = Math.Max(1, (int)Math.Ceiling(360.0 / RadialSectorDeg));
            double sw = span / sectors;
            double sOff = (ctx.Layer & 1) == 1 ? 0.5 * sw : 0;        // odd layers shift the cuts by half a sector
            // The wedge radius reaches at least 10 past the farthest contour vertex, and never
            // less than 10, so each wedge covers the piece radially.
            double r1 = 10.0;
            foreach (var ex in piece.Area) foreach (var v in ex.Contour.Points) r1 = Math.Max(r1, v.Length + 10.0);
            for (int s = 0; s <= sectors; s++)
            {
                double omega0 = Math.Max(0, s * sw - sOff), omega1 = Math.Min(span, (s + 1) * sw - sOff);
                if (omega1 - omega0 < 1e-6) continue;
                double om0 = dev.Omega + omega0, om1 = dev.Omega + omega1;
                var boundary = new Polygon2 { Points = { Vec2.Zero } };
                // Arc points about every 2°, at least two segments; a 7.5° wedge gets 4.
                int segs = Math.Max(2, (int)Math.Ceiling((om1 - om0) / (2 * Math.PI / 180)));
                for (int i = 0; i <= segs; i++)
                {
                    double om = om0 + (om1 - om0) * i / segs;
                    boundary.Points.Add(new Vec2(r1 * Math.Cos(om), r1 * Math.Sin(om)));
                }
                var wholeSector = PolyOps.Intersection(piece.Area, new[] { new ExPolygon { Contour = boundary } });
                if (wholeSector.Count == 0) continue;
                // Each sector is filled along its bisector; its two side rays count as artificial boundary.
                var sctx = ctx.Clone();
                sctx.Planar = true;
                sctx.NoAlternate = true;
                sctx.Center = Vec2.Zero;
                // Bisector in degrees, measured about the apex, which becomes the pattern centre.
                sctx.AngleDeg = 0.5 * (om0 + om1) * 180 / Math.PI;
                var ray0 = new Vec2(Math.Cos(om0), Math.Sin(om0));
                var ray1 = new Vec2(Math.Cos(om1), Math.Sin(om1));
                // Line ends that meet on either wedge side, or on the piece's own cut edges, count
                // as artificial boundary when lines are ordered or connected.
                foreach (var sectorSpec in Run(wholeSector, pattern, sctx, width, anchorMax, anchorLen, connect, multiplier,
                             (p, q) => OnRay(p, q, ray0) || OnRay(p, q, ray1) || piece.Artificial(p, q)))
                    emit(sectorSpec, piece.FromFrame, false, null);
            }
        }

        // Concentric rings are emitted as loops. The leftover between them is turned into
        // medial-axis gap fill when enabled; this branch always returns.
        if (pattern == "concentric")
        {
            var rings = Patterns.Concentric(area, ctx, ops, out var gap, metric);
            foreach (var ring in rings)
                outp.Add(new LoopChunk(mk(ring, true, null)) { Island = island });
            // Gap fill between the rings: medial axis of the leftover area, length filter, variable width.
            bool gapFill = o?.S.GapFill ?? true;
            // Without an object, gap fill stays on with a 0.5 minimum length; the length is never
            // below 1e-3.
            double gapMin = Math.Max(o?.S.GapFillMinLength ?? 0.5, 1e-3);
            if (gap.Count > 0 && gapFill)
            {
                // The surface stretch in the U direction at the gap's centre, never below 1,
                // shrinks the length thresholds below.
                double devScale = metric == null ? 1
                    : Math.Max(1, metric.Perp(Geo.Bounds(gap).Center, new Vec2(1, 0)));
                // Thresholds scale with the width; 0.4 gives 0.06, 0.8, 0.0667 and 1.6 / devScale,
                // with the fifth argument min(resolution, 0.005).
                var axes = MedialAxis.Compute(gap, Math.Max(0.05, width * 0.15), 2.0 * width,
                    Math.Clamp(width / 6, 0.02, 0.08), Math.Min(ctx.Resolution, 0.005), 4.0 * width / devScale);
                var completed = new List<(Path2 Path, ThickPolyline Axis, double Length)>();
                foreach (var t in axes)
                {
                    // Axis length is measured on the surface through the metric when present, so
                    // short strips are judged by true length.
                    double md = 0;
                    for (int i = 0; i + 1 < t.P.Count; i++)
                    {
                        var d = t.P[i + 1] - t.P[i]; double len = d.Length;
                        if (len > 1e-12) md += metric == null ? len : len * metric.Len(t.P[i], d);
                    }
                    if (md < gapMin) continue;
                    // Strip widths are held between max(0.1, width/4) and twice the width.
                    var p3 = VariableWidth(t, PathRole.GapFill, metric, height, Math.Max(0.1, width * 0.25), 2 * width, 0);
                    if (p3 == null) continue;
                    p3.Speed = speed; p3.Flow = flow; p3.Island = island; completed.Add((p3, t, md));
                }
                // Open strips are joined end to end; short, thin leftovers are dropped afterwards.
                var joined = JoinStrips(completed.Where(c => !c.Path.Closed).Select(c => c.Path).ToList(),
                    3 * width / devScale, Math.Max(0.1, width * 0.25));
                foreach (var item in completed.Where(c => c.Path.Closed))
                    outp.Add(new PathChunk(item.Path, true) { Island = island });
                foreach (var jp in joined)
                {
                    // A joined strip is dropped only when it is both shorter than 10 widths
                    // (scaled) and narrower than 0.75 width; width 0.4 drops under 4 long and
                    // under 0.3 wide.
                    if (jp.Length() < 10 * width / devScale
                        && (jp.W == null ? jp.Width : jp.W.Max()) < 0.75 * width) continue;
                    outp.Add(new PathChunk(jp, true) { Island = island });
                }
            }
            return;
        }
        bool cubicLayer = !ctx.Planar && (pattern is "gyroid" or "cubic" or "adaptivecubic" or "supportcubic");
        // Planar layers, and cubic families on curved layers, are planned directly in UV with
        // identity mapping back.
        if (metric == null || cubicLayer)
        {
            // Cubic-family lines on a curved layer keep their UV spacing; the widths compensate for
            // the surface normal.
            Func<List<Vec2>, List<double>>? cubicWidths = null;
            // Gyroid lines get no width compensation; other cubic families get it only when a
            // metric is available.
            if (cubicLayer && metric != null && pattern != "gyroid")
            {
                double cubicAngle = Patterns.LayerAngle(pattern, ctx);
                double spc = ToolpathSettings.FlowSpacing(width, height);
                cubicWidths = pts => CubicCompensate(ctx.Surface, pts, cubicAngle, spc, height);
            }
            foreach (var spec in Run(area, pattern, ctx, width, anchorMax, anchorLen, connect, multiplier, null))
                emit(spec, p => p, true, cubicWidths);
            return;
        }
        // L is non-null here because metric came from it.
        if (L!.Dev != null)
        {
            // Developable layer: each piece is planned in its flat frame and mapped back; radial
            // families on tilted layers go per sector.
            var center = Geo.Bounds(area).Center;
            // Radial planning needs a tilted layer, an angle not fixed in UV, the setting on
            // (default on without an object) and a listed pattern. Identity pieces still take the
            // normal route.
            bool radial = L.Tilted && !angleInUv && (o?.S.NonPlanarRadial ?? true) && RadialPatterns.Contains(pattern);
            foreach (var piece in L.Dev.Split(area))
            {
                if (radial && !piece.Identity) { planSector(piece, L.Dev); continue; }
                var cx = ctx.Clone();
                cx.Planar = true;
                cx.Center = piece.ToFrame(ctx.Center);
                // A UV angle is converted by mapping a point half a unit along that direction into
                // the piece's frame and measuring the angle of the image.
                if (angleInUv && !piece.Identity)
                {
                    // the UV angle becomes the direction of its image in the piece's frame
                    double rad = ctx.AngleDeg * Math.PI / 180;
                    var p0 = piece.ToFrame(center);
                    var p1 = piece.ToFrame(center + new Vec2(Math.Cos(rad), Math.Sin(rad)) * 0.5);
                    cx.AngleDeg = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X) * 180 / Math.PI;
                }
                foreach (var spec in Run(piece.Area, pattern, cx, width, anchorMax, anchorLen, connect, multiplier,
                             piece.Artificial))
                    emit(spec, piece.FromFrame, piece.Identity, null);
            }
            return;
        }
        // Other curved layers: the planar pattern's spacing is divided by the mean transverse
        // perpendicular along the fill direction, and the widths follow the local ratio.
        double a0 = Patterns.LayerAngle(pattern, ctx) * Math.PI / 180;
        var dir = new Vec2(Math.Cos(a0), Math.Sin(a0));
        double pbar = MeanPerp(metric, area, dir);
        var cctx = ctx.Clone();
        cctx.Spacing = ctx.Spacing / pbar;
        double sp = ToolpathSettings.FlowSpacing(width, height);
        Func<List<Vec2>, List<double>> widthFn = pts => Compensate(metric, pts, pbar, sp, height);
        foreach (var spec in Run(area, pattern, cctx, width / pbar, anchorMax, anchorLen, connect,
                     multiplier, null))
            emit(spec, p => p, true, widthFn);
    }

    /// <summary>Per-point widths for cubic-family lines on a curved surface: the spacing is divided by
    /// the summed deviation of the surface normal from the three cubic plane directions (120° apart).</summary>
    private static List<double> CubicCompensate(ILayerSurface s, List<Vec2> pts, double angleDeg, double spacing, double h)
    {
        // Three plane directions 120° apart, each tilted down by a fixed 1/√2 before normalising.
        var rot = new Vec3[3];
        for (int k = 0; k < 3; k++)
        {
            double a = (angleDeg + 120 * k) * Math.PI / 180;
            rot[k] = new Vec3(-Math.Sin(a), Math.Cos(a), -1 / Math.Sqrt(2)).Normalized();
        }
        // On a flat layer each direction's z is −0.577, so each cross length with the up normal is
        // 0.8165 and they sum to 2.449, equal to boost. The spacing term then equals the spacing
        // exactly.
        double boost = 3 * Math.Sqrt(2.0 / 3);
        var outp = new List<double>(pts.Count);
        foreach (var p in pts)
        {
            // The surface normal comes from central differences of To3D at ±0.001 in U and V.
            var tu = s.To3D(p + new Vec2(0.001, 0)) - s.To3D(p - new Vec2(0.001, 0));
            var tv = s.To3D(p + new Vec2(0, 0.001)) - s.To3D(p - new Vec2(0, 0.001));
            var nrm = tu.Cross(tv).Normalized();
            double dist = 0;
            for (int k = 0; k < 3; k++) dist += nrm.Cross(rot[k]).Length;
            // The sum is floored at 1e-3 to keep the division finite.
            outp.Add(h * 0.21460183660255172 + spacing * boost / Math.Max(dist, 1e-3));
        }
        return outp;
    }

    /// <summary>Mean transversal perpendicular over the island, sampled on an interior grid.</summary>
    private static double MeanPerp(SurfaceMetric m, List<ExPolygon> area, Vec2 dir)
    {
        // Samples a 9×9 grid at fractions (i + 0.5)/9.5, from 0.053 to 0.895 of the bounding box,
        // keeping only points inside the area. If none falls inside, the box centre is used.
        var bb = Geo.Bounds(area); var grid = SegmentGrid.FromExPolygons(area);
        double sum = 0; int n = 0;
        for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++)
        {
            var p = new Vec2(bb.MinX + bb.Width * (i + 0.5) / 9.5, bb.MinY + bb.Height * (j + 0.5) / 9.5);
            if (!grid.Inside(p)) continue;
            sum += m.Perp(p, dir); n++;
        }
        return n > 0 ? sum / n : m.Perp(bb.Center, dir);
    }

    /// <summary>Per-sample width: a share of the layer height plus the spacing scaled by the
    /// perpendicular ratio p/p̄.</summary>
    private static List<double> Compensate(SurfaceMetric m, List<Vec2> pts, double pbar, double spacing, double h)
    {
        // Width is a height share plus spacing times the local stretch over the mean; a ratio of
        // 1.1 with spacing 0.4 gives 0.44 plus the height term. Degenerate directions use ratio 1.
        var outp = new List<double>(pts.Count);
        for (int i = 0; i < pts.Count; i++)
        {
            var d = pts[Math.Min(i + 1, pts.Count - 1)] - pts[Math.Max(i - 1, 0)];
            double ratio = d.Length > 1e-9 ? m.Perp(pts[i], d) / pbar : 1.0;
            outp.Add(h * 0.21460183660255172 + ratio * spacing);
        }
        return outp;
    }

    // Pattern families that are planned per angular sector on a tilted development.
    private static readonly HashSet<string> RadialPatterns = new() { "rectilinear", "alignedrectilinear",
        "zigzag", "line", "monotonic", "monotonicline", "grid", "triangles", "stars", "trihexagon" };

    // Both points lie on the line through the origin along d.
    private static bool OnRay(Vec2 a, Vec2 b, Vec2 d) =>
        Math.Abs(a.Cross(d)) < 0.005 && Math.Abs(b.Cross(d)) < 0.005;

    /// <summary>
    /// One planning result: either closed loops or open polylines, with the generator's flow
    /// factor.
    /// </summary>
    private sealed class Spec
    {
        public bool Closed;
        public List<List<Vec2>> Paths = new();
        public double FlowScale = 1;
    }

    /// <summary>
    /// Generates the pattern, puts each loop in its own closed Spec, optionally multiplies the
    /// lines, then either orders them monotonically into one Spec or connects them and gives each
    /// line its own Spec.
    /// </summary>
    private static List<Spec> Run(List<ExPolygon> area, string pattern, PatternContext ctx,
        double width, double anchorMax, double anchorLen, bool connect, int multiplier,
        Func<Vec2, Vec2, bool>? artificialCrossing)
    {
        var outp = new List<Spec>();
        var r = Patterns.Generate(pattern, area, ctx);
        foreach (var loop in r.Loops)
        {
            var spec = new Spec { Closed = true, FlowScale = r.FlowScale };
            spec.Paths.Add(loop);
            outp.Add(spec);
        }
        var lines = r.Lines;
        if (lines.Count == 0) return outp;
        if (multiplier > 1) lines = Connector.Multiply(lines, multiplier, width, area);
        if (r.Monotonic)
        {
            double maxLink = connect && anchorMax > 0 ? Math.Min(2.5 * r.LineDistance, Math.Max(anchorMax, 2.5 * r.LineDistance)) : 0;
            var ordered2 = Monotonic.Order(lines, r.LineAngle, r.LineDistance, r.Phase, area,
                r.Unidirectional, maxLink, artificialCrossing);
            var spec = new Spec { FlowScale = r.FlowScale };
            spec.Paths.AddRange(ordered2.Where(p => p.Count >= 2));
            if (spec.Paths.Count > 0) outp.Add(spec);
            return outp;
        }
        // Lines are connected only if the pattern allows it, the caller asks for it, and an anchor
        // limit is set. ConnectAll with a positive anchorMax lifts the limit to 1e9.
        if (r.Connect && connect && (anchorMax > 0 || anchorLen > 0))
            lines = Connector.Connect(lines, area, r.ConnectAll && anchorMax > 0 ? 1e9 : anchorMax, anchorLen, artificialCrossing);
        foreach (var pl in lines)
        {
            if (pl.Count < 2) continue;
            var spec = new Spec { FlowScale = r.FlowScale };
            spec.Paths.Add(pl);
            outp.Add(spec);
        }
        return outp;
    }

    /// <summary>Joins open medial-axis strips end to end where the gap between two ends is at most
    /// `maxGap` and both end tangents continue across it (within 35°); the widths at each joint are
    /// capped at `minW`. Shortest gaps are joined first; no chain closes onto itself.</summary>
    internal static List<Path2> JoinStrips(List<Path2> ps, double maxGap, double minW)
    {
        // Unit tangent pointing out of the chosen end, taken two points back where possible; zero
        // for degenerate ends.
        Vec2 Dir(List<Vec2> pts, bool atEnd)
        {
            int n = pts.Count; var d = atEnd ? pts[n - 1] - pts[Math.Max(0, n - 3)] : pts[0] - pts[Math.Min(n - 1, 2)];
            return d.Length > 1e-12 ? d / d.Length : Vec2.Zero;
        }
        // With fewer than two strips the input list itself is returned.
        if (ps.Count < 2) return ps;
        double cosMax = Math.Cos(35.0 * Math.PI / 180);
        var cand = new List<(double Gap, int A, bool AEnd, int B, bool BEnd)>();
        for (int a = 0; a < ps.Count; a++)
            for (int b = a + 1; b < ps.Count; b++)
                foreach (bool ae in new[] { false, true })
                    foreach (bool be in new[] { false, true })
                    {
                        var pa = ae ? ps[a].Pts[^1] : ps[a].Pts[0];
                        var pb = be ? ps[b].Pts[^1] : ps[b].Pts[0];
                        var g = pb - pa; double gl = g.Length;
                        if (gl > maxGap) continue;
                        // A non-zero gap must leave a within 35° (cos ≈ 0.819) of a's outward
                        // tangent and enter b against b's outward tangent; coincident ends skip
                        // the angle test.
                        if (gl > 1e-9)
                        {
                            var ug = g / gl;
                            if (ug.Dot(Dir(ps[a].Pts, ae)) < cosMax || ug.Dot(Dir(ps[b].Pts, be)) > -cosMax) continue;
                        }
                        cand.Add((gl, a, ae, b, be));
                    }
        if (cand.Count == 0) return ps;
        // Candidates are taken greedily, shortest gap first.
        cand.Sort((x, y) => x.Gap.CompareTo(y.Gap));
        var used = new HashSet<(int, bool)>();
        // Union-find over strips: a candidate whose two strips are already in one chain is
        // skipped, which is what keeps chains from closing.
        var parent = Enumerable.Range(0, ps.Count).ToArray();
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        var link = new Dictionary<(int, bool), (int, bool)>();   // strip+end → the end it merges with
        foreach (var c in cand)
        {
            // Each strip end can be used by at most one joint.
            if (used.Contains((c.A, c.AEnd)) || used.Contains((c.B, c.BEnd))) continue;
            int ra = Find(c.A), rb = Find(c.B);
            if (ra == rb) continue;
            parent[ra] = rb;
            used.Add((c.A, c.AEnd)); used.Add((c.B, c.BEnd));
            link[(c.A, c.AEnd)] = (c.B, c.BEnd); link[(c.B, c.BEnd)] = (c.A, c.AEnd);
        }
        var outq = new List<Path2>();
        var done = new bool[ps.Count];
        for (int s = 0; s < ps.Count; s++)
        {
            if (done[s]) continue;
            // walk UP to the chain head without revisiting a strip
            int cur = s; bool atEnd = false;
            var seen = new HashSet<int> { cur };
            // From the strip's start, links are followed to the other end of each neighbour until
            // an end has no link; seen guards against revisiting.
            while (link.TryGetValue((cur, atEnd), out var up) && !seen.Contains(up.Item1))
            { cur = up.Item1; atEnd = !up.Item2; seen.Add(cur); }
            bool start = atEnd; // true when the chain head is entered through its END
            // The merged path copies its properties from the chain head; only points and widths
            // are rebuilt.
            var merged = ps[cur].CloneShallow(); merged.Pts = new(); merged.W = ps[cur].W != null ? new() : null;
            int at = cur; var cap = start; // `cap` = end this strip attaches through
            while (true)
            {
                done[at] = true;
                // walk FORWARD: attach side first, then free side
                var pts = new List<Vec2>(ps[at].Pts); var w = ps[at].W != null ? new List<double>(ps[at].W) : null;
                // Each strip is reversed when needed so that its attaching end comes first and its
                // free end last.
                if (cap) { pts.Reverse(); w?.Reverse(); }
                if (merged.Pts.Count > 0 && merged.W != null)
                {
                    // At a joint, the last width so far and the first new width are both capped at
                    // minW.
                    merged.W[^1] = Math.Min(merged.W[^1], minW);
                    if (w != null && w.Count > 0) w[0] = Math.Min(w[0], minW);
                }
                merged.Pts.AddRange(pts);
                if (merged.W != null)
                {
                    if (w != null) merged.W.AddRange(w);
                    else merged.W.AddRange(Enumerable.Repeat(ps[at].Width, pts.Count));
                }
                bool free = !cap;
                if (link.TryGetValue((at, free), out var next) && !done[next.Item1])
                { at = next.Item1; cap = next.Item2; continue; }
                break;
            }
            // Mixed width data can leave counts out of step, in which case the per-point widths
            // are dropped.
            if (merged.W != null && merged.W.Count != merged.Pts.Count) merged.W = null;
            outq.Add(merged);
        }
        return outq;
    }

    /// <summary>
    /// Selects surfaces by ironing type, insets them, and irons them at a reduced flow into
    /// IroningChunks. Topmost only acts on the last layer.
    /// </summary>
    private static void Ironing(ObjectJob o, LayerJob L, IslandWork iw)
    {
        var S = o.S;
        if (S.Ironing == IroningType.No) return;
        var targets = new List<ExPolygon>();
        switch (S.Ironing)
        {
            case IroningType.Top: targets.AddRange(iw.Fill[FillKind.Top]); break;
            case IroningType.Topmost:
                if (L.Idx == o.Layers.Count - 1) targets.AddRange(iw.Fill[FillKind.Top]);
                break;
            case IroningType.Solid:
                targets.AddRange(iw.Fill[FillKind.Top]);
                targets.AddRange(iw.Fill[FillKind.Solid]);
                targets.AddRange(iw.Fill[FillKind.InternalBridge]);
                if (L.Idx > 0) targets.AddRange(iw.Fill[FillKind.Bottom]);
                break;
        }
        if (targets.Count == 0) return;
        double w = S.WidthFor(PathRole.TopSurface, L.First);
        // The default inset is half the top-surface width.
        double inset = S.IroningInset > 0 ? S.IroningInset : w / 2;
        targets = L.Ops.Offset(PolyOps.Union(targets), -inset);
        if (targets.Count == 0) return;
        // Without an explicit ironing angle, iron at 90° to this layer's solid-infill direction.
        double angle = (S.IroningAngle >= 0 ? S.IroningAngle : S.SolidAngle + L.Surface.Index * S.SolidRotate + 90) + o.AlignAngle;
        // Flow is the ironing fraction scaled by ironing spacing over normal spacing; 0.1 × 0.1 /
        // 0.4 gives 0.025.
        double flow = S.IroningFlowFrac * S.IroningSpacing / ToolpathSettings.FlowSpacing(w, L.H);
        var ctx = new PatternContext { Surface = L.Surface, Layer = L.Surface.Index, Z = L.Z,
            Spacing = S.IroningSpacing, Width = S.IroningSpacing, Density = 1.0, AngleDeg = angle,
            NoAlternate = true, Center = o.Center, Planar = L.Planar, Resolution = S.Resolution };
        var pats = new List<Chunk>();
        string ironPattern = S.IroningConcentric ? "concentric" : "alignedrectilinear";
        AddPatternChunks(pats, targets, ironPattern,
            ctx, PathRole.Ironing, w, L.H, S.IroningSpeed, flow,
            Math.Max(1.0, 4 * S.IroningSpacing), 0, true, 1, iw.Index, o, L);
        foreach (var ch in pats)
        {
            double? fan = S.IroningFan >= 0 ? S.IroningFan : null;
            // Open paths are reset to the top-surface width with no per-point widths and the
            // ironing flow. Loops only get role and fan.
            if (ch is PathChunk pc) foreach (var path in pc.Paths) { path.Role = PathRole.Ironing; path.Width = w; path.W = null; path.Flow = flow; path.Fan = fan; }
            if (ch is LoopChunk lc) { lc.Loop.Role = PathRole.Ironing; lc.Loop.Fan = fan; }
        }
        iw.IroningChunks.AddRange(pats);
    }

    // Support paths arrive as 3D points; map them into layer UV and keep the originating object index.
    private static void Supports(ObjectJob o, LayerJob L)
    {
        foreach (var ep in L.Slice.SupportPaths)
        {
            if (ep.Points.Count == 0) continue;
            var pts = ep.Points.Select(q => L.Surface.ToUV(q.P)).ToList();
            // A single point is doubled so every support path has at least two points.
            if (pts.Count == 1) pts.Add(pts[0]);
            var p = new Path2 { Role = ep.Role, Pts = pts, Closed = ep.Closed, Width = ep.Width,
                Height = ep.Height, Speed = ep.Speed, Flow = ep.FlowFactor, Passthrough = ep,
                Tool = ep.Tool, Obj = ep.ObjectIndex >= 0 ? ep.ObjectIndex : o.PlateIndex };
            L.SupportChunks.Add(new PathChunk(p, false));
        }
    }

    /// <summary>
    /// Chooses the island with the largest absolute area (the first wins ties, and zero-area
    /// islands are never chosen) and moves its outer contour loop into L.SpiralLoop.
    /// </summary>
    private static void PickSpiral(ObjectJob o, LayerJob L)
    {
        IslandWork? best = null; double bestArea = 0;
        foreach (var iw in L.Islands)
        {
            var a = Math.Abs(iw.Island.Area());
            if (a > bestArea) { bestArea = a; best = iw; }
        }
        if (best == null) return;
        var outerLoop = best.Loops.FirstOrDefault(l => l.Depth == 0 && !l.IsHole);
        if (outerLoop == null) return;
        // The loop is stored with the material on its left; otherwise a reversed copy is used.
        L.SpiralLoop = outerLoop.MaterialLeft ? outerLoop.Pts : outerLoop.Pts.AsEnumerable().Reverse().ToList();
        L.SpiralIsland = best.Index;
        best.Loops.Remove(outerLoop);
        // The spiralised contour and all depth-0 hole loops are removed so they are not printed
        // again as walls.
        best.Loops.RemoveAll(l => l.Depth == 0 && l.IsHole);
        // The lock guards the object's shared warning list, and the Contains check adds the
        // message only once.
        if (L.Islands.Count > 1)
            lock (o.Warnings) { if (!o.Warnings.Contains("spiral vase: several islands on a layer; only the largest is spiralised")) o.Warnings.Add("spiral vase: several islands on a layer; only the largest is spiralised"); }
    }
}
