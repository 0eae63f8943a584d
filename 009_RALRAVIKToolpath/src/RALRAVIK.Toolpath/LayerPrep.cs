using System; using System.Collections.Generic; using System.Linq;
using RALRAVIK.Contracts; using RALRAVIK.Core.Polygons; using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// <summary>Per-layer preparation. It covers the surface metric and tilt diagnostics,
/// the wall parameters (classic walls or Arachne beads, thin walls, gap fill), the split
/// of the fill area into bridge, bottom, top, solid and sparse patches, and the extra
/// perimeters laid over overhangs.</summary>
internal static class LayerPrep
{
    /// <summary>
    /// Out-of-range indices give an empty list, so the first and last layers see nothing below or
    /// above.
    /// </summary>
    private static List<ExPolygon> Islands(ObjectJob o, int idx) =>
        idx >= 0 && idx < o.Layers.Count ? o.Layers[idx].Slice.Islands : [];

    /// <summary>Union of the slice regions of the given kind(s).</summary>
    private static List<ExPolygon> RegionArea(LayerSlice s, params RegionKind[] kinds)
    {
        List<ExPolygon> all = [];
        foreach (SliceRegion r in s.Regions)
            if (Array.IndexOf(kinds, r.Kind) >= 0)
                all.AddRange(r.Areas);
        // Zero or one region is returned as-is, without a union.
        return all.Count <= 1 ? all : PolyOps.Union(all);
    }

    // ObjectJob/LayerJob are mutable internal state.
    public static void Run(ObjectJob o, LayerJob L)
    {
        ToolpathSettings s = o.S;
        double h = L.H;
        bool first = L.First;
        LayerSlice slice = L.Slice;

        // surface metric + interleaving order
        L.Metric = SurfaceMetric.For(L.Surface, Geo.Bounds(slice.Islands));
        L.Ops = new MOps(L.Metric);
        if (L.Metric?.Cone != null)
            L.Dev = Development.Make(L.Metric.Cone,
                o.ThetaCut(L.Metric.Cone.Axis));
        // Tilt diagnostics — is the layer tilted at all (any of the 9×9 sampled points
        // of the island bounds) and how far is it tilted at most inside the islands.
        if (L.Surface.Kind != SurfaceKind.Flat)
        {
            Box2 b = Geo.Bounds(slice.Islands);
            double mt = 0;
            for (int i = 0; i <= 8; i++)
                for (int j = 0; j <= 8; j++)
                {
                    Vec2 q = new(b.MinX + b.Width * i / 8.0, b.MinY + b.Height * j / 8.0);
                    Vec3 az = L.Surface.NozzleAxis(q);
                    double sn = Math.Sqrt(az.X * az.X + az.Y * az.Y);
                    // Any sampled point with a horizontal axis component counts, even one outside
                    // the islands. Max tilt only uses points inside the islands plus contour
                    // points.
                    if (sn > 1e-3) L.Tilted = true;
                    if (Geo.Inside(slice.Islands, q))
                        mt = Math.Max(mt, Math.Atan2(sn, az.Z) * 180.0 / Math.PI);
                }
            // + every 8th contour point — the contour is where tilt matters
            foreach (ExPolygon e in slice.Islands)
                foreach (Vec2 q in e.Contour.Points.Where((_, k) => k % 8 == 0))
                {
                    Vec3 az = L.Surface.NozzleAxis(q);
                    mt = Math.Max(mt,
                        Math.Atan2(Math.Sqrt(az.X * az.X + az.Y * az.Y), az.Z)
                        * 180.0 / Math.PI);
                }
            L.MaxTiltDeg = mt;
            // C-HOLD: a tilted layer whose maximum tilt stays within CHoldMaxTilt.
            L.CHold = L.Tilted && s.CHoldMaxTilt > 0 && mt <= s.CHoldMaxTilt;
        }

        MOps ops = L.Ops;
        int perim = s.Perimeters;
        // Odd surface indices get one extra wall, so neighbouring layers alternate wall counts.
        // For example, 2 walls becomes 3 on layers 1, 3, 5.
        if (s.AlternateExtraWall && perim > 0 && (L.Surface.Index & 1) == 1) perim++;
        if (first && s.OnlyOneWallFirstLayer) perim = Math.Min(perim, 1);
        // In vase mode this always yields exactly one wall, even when Perimeters is 0.
        if (L.Spiral) perim = Math.Min(Math.Max(perim, 1), 1);
        double ew = s.WidthFor(PathRole.ExternalPerimeter, first),
               pw = s.WidthFor(PathRole.PerimeterWall, first),
               iw = s.WidthFor(PathRole.InternalInfill, first),
               tw = s.WidthFor(PathRole.TopSolidInfill, first),
               sw = s.WidthFor(PathRole.SolidInfill, first);

        List<ExPolygon> up = Islands(o, L.Idx + 1);
        List<ExPolygon> down = Islands(o, L.Idx - 1);
        List<ExPolygon> topAll, botAll, bridgeAll, internalSolid = [];
        if (o.Classified)
        {
            // region labels from slicing
            topAll = RegionArea(slice, RegionKind.Top);
            botAll = RegionArea(slice, RegionKind.Bottom);
            bridgeAll = RegionArea(slice, RegionKind.BottomBridge, RegionKind.InternalBridge);
            internalSolid = RegionArea(slice, RegionKind.InternalSolid);
        }
        else
        {
            // legacy intersections/differences with the layer islands above/below by the
            // requested number of top/bottom layers
            List<ExPolygon> above = slice.Islands;
            // above shrinks to the part present in every one of the next TopLayers layers. The
            // loop ends early once it is empty.
            for (int n = 1; n <= s.TopLayers && above.Count > 0; n++)
                above = PolyOps.Intersection(above, Islands(o, L.Idx + n));
            // The island minus that always-covered part becomes top. TopLayers = 0 yields no top
            // at all.
            topAll = s.TopLayers > 0 ? PolyOps.Difference(slice.Islands, above) : [];
            List<ExPolygon> unsupported = slice.Islands;
            for (int n = 1; n <= s.BottomLayers && unsupported.Count > 0; n++)
                unsupported = PolyOps.Intersection(unsupported, Islands(o, L.Idx - n));
            botAll = s.BottomLayers > 0 ? PolyOps.Difference(slice.Islands, unsupported) : [];
            // bridges: area not covered by the layer below, opened by half the infill width
            bridgeAll = L.Idx > 0
                ? PolyOps.Opening(PolyOps.Difference(slice.Islands, down), iw / 2) : [];
        }
        // The first layer has no layer below, so its bridges are printed as bottom.
        if (L.First && bridgeAll.Count > 0) // a first-layer bridge has nothing to bridge
        { botAll = PolyOps.Union(botAll, bridgeAll); bridgeAll = []; }
        // visible = not covered by the neighbor layer, hidden = covered by it
        List<ExPolygon> topVis = up.Count > 0 ? PolyOps.Difference(topAll, up) : topAll;
        List<ExPolygon> topHid = up.Count > 0 ? PolyOps.Intersection(topAll, up) : [];
        List<ExPolygon> botVis = L.Idx > 0 && down.Count > 0
            ? PolyOps.Difference(botAll, down) : botAll;
        List<ExPolygon> botHid = L.Idx > 0 && down.Count > 0
            ? PolyOps.Intersection(botAll, down) : [];
        // Internal-solid regions join the hidden bottom and end up as internal solid fill.
        if (internalSolid.Count > 0)
            botHid = PolyOps.Union(botHid, internalSolid);

        // — Area in which only one wall is printed (top surfaces), opened by the
        // wider of the wall widths.
        List<ExPolygon> oneWall = null;
        // A single-wall area only matters when more than one wall is printed.
        if (!L.Spiral && perim > 1)
        {
            List<ExPolygon> parts = [];
            if (s.OnlyOneWallTop) parts.AddRange(topAll);
            if (s.TopSurfaceSingleWall)
                parts.AddRange(up.Count > 0
                    ? PolyOps.Difference(slice.Islands, up) : slice.Islands);
            if (parts.Count > 0)
            {
                // Opening by the wider wall width drops slivers narrower than one wall.
                parts = ops.Opening(PolyOps.Union(parts), Math.Max(pw, ew));
                if (parts.Count > 0) oneWall = parts;
            }
        }

        WallParams sp = new()
        {
            ExtWidth = ew, PerimWidth = pw, Height = h, Loops = perim,
            Precise = s.PreciseOuterWall, ThinWalls = s.DetectThinWall,
            Arachne = s.Arachne, GapFill = s.GapFill,
            GapFillMinLength = s.GapFillMinLength, MinFeature = s.MinFeatureSize,
            MinBead = s.MinBeadWidth, Nozzle = s.Nozzle, Resolution = s.Resolution,
            SolidSpacing = ToolpathSettings.FlowSpacing(iw, h), HasInfill = true, Ops = ops,
            TransitionAngle = s.WallTransitionAngle,  // wall transition config
            TransitionFilter = s.WallTransitionFilter,
            TransitionLength = s.WallTransitionLength,
        };
        Arachne.BeadParams bp = new()
        {
            SpE = ToolpathSettings.FlowSpacing(ew, h),
            SpI = ToolpathSettings.FlowSpacing(pw, h),
            C = h * 0.21460183660255172,
            MinFill = ToolpathSettings.FlowSpacing(iw, h) * 0.8,
            MinFeature = s.MinFeatureSize,
            MinBead = first ? s.FirstLayerMinBead : s.MinBeadWidth,
            Split = s.SplitMiddle, Add = s.AddMiddle,
            Filter = s.WallTransitionFilter, N = perim,
            DistCount = s.WallDistributionCount  // wall distribution count
        };
        // perpendicular scale range of the metric — sampled over a 5×5 grid of the
        // island bounds in 4 directions each
        if (L.Metric != null)
        {
            Box2 pb = Geo.Bounds(slice.Islands);
            double dmin = double.MaxValue, dmax = 0;
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                {
                    Vec2 q = new(pb.MinX + pb.Width * i / 4.0, pb.MinY + pb.Height * j / 4.0);
                    // the perimeter direction can be any — probing 4 directions
                    // (0/45/90/135°)
                    for (int al = 0; al < 4; al++)
                    {
                        double dlen = L.Metric.Perp(q,
                            new Vec2(Math.Cos(al * Math.PI / 4.0), Math.Sin(al * Math.PI / 4.0)));
                        dmin = Math.Min(dmin, dlen); dmax = Math.Max(dmax, dlen);
                    }
                }
            // The floor of 1e-3 keeps PerpMin positive. PerpMax is never below PerpMin, even if
            // every sample came back at or below zero.
            sp.PerpMin = Math.Max(dmin, 1e-3);
            sp.PerpMax = Math.Max(dmax, sp.PerpMin);
        }

        int isi = 0;
        // multi-material — split into single-tool sub-islands
        foreach ((ExPolygon iso, int tool) in MultiMaterial.SplitIslands(slice))
        {
            // Near-empty sub-islands are skipped before an index is taken, so Index stays
            // contiguous over the kept islands.
            if (Math.Abs(iso.Area()) < 1e-4) continue;
            IslandWork iw2 = new() { Island = iso, Index = isi++, Bounds = Geo.Bounds([iso]), Tool = tool };
            List<ExPolygon> isoL = [iso];
            // sp is shared by all sub-islands, so OneWallArea must be reassigned on every pass.
            // Otherwise the previous island's area would carry over.
            sp.OneWallArea = oneWall != null ? PolyOps.Intersection(oneWall, isoL) : null;
            WallResult res = Walls.Generate(iso, sp);
            // Arachne replaces the classic result only when this island has no one-wall area and
            // the classic walls reported thin parts.
            if (s.Arachne && !L.Spiral
                && (sp.OneWallArea == null || sp.OneWallArea.Count == 0)
                && Arachne.ClassicFoundThin(res, perim))
                res = Arachne.Generate(iso, sp, bp);
            iw2.Loops = res.Loops; iw2.ThinWalls = res.ThinWalls; iw2.GapFill = res.GapFill;
            iw2.FillBoundary = res.FillBoundary; iw2.Beads = res.Beads;

            if (L.Spiral)
            {
                // vase mode: walls only, no fill
                iw2.FillBoundary = [];
                L.Islands.Add(iw2);
            }
            else
            {
                SplitFill(o, L, iw2, isoL, topVis, topHid, botVis, botHid,
                    bridgeAll, iw, sw, tw);

                // ExtraPerimetersOnOverhangs [extra_perimeters_on_overhangs]
                if (s.ExtraPerimetersOnOverhangs && L.Idx > 0 && !L.First
                    && L.Planar && o.Layers[L.Idx - 1].Planar)
                    ExtraOverhangPerimeters(o, L, iw2, o.Layers[L.Idx - 1].Slice.Islands, pw);
                L.Islands.Add(iw2);
            }
        }
        L.SparseAll = PolyOps.Union(L.Islands.SelectMany(i =>
            i.Fill.TryGetValue(FillKind.Sparse, out List<ExPolygon> v) ? v : []));
        L.NonSparseAll = PolyOps.Union(L.Islands.SelectMany(i => i.Fill.Where(kv => kv.Key != FillKind.Sparse).SelectMany(kv => kv.Value)));
    }

    /**
      ExtraPerimetersOnOverhangs: if part of the island's fill area lies over nothing in the
      layer below, extra arcs offset from the lower layer's outline are laid over it and that
      area is removed from the fill.
    */
    private static void ExtraOverhangPerimeters(ObjectJob o, LayerJob L, IslandWork iw,
        List<ExPolygon> lower, double w)
    {
        if (lower.Count == 0) return;
        List<ExPolygon> fillArea = PolyOps.Union(iw.Fill.Values.SelectMany(v => v));
        if (fillArea.Count == 0) return;
        double sp = ToolpathSettings.FlowSpacing(w, L.H);
        // over = fill area minus the lower layer (offset by w/2)
        List<ExPolygon> over = L.Ops.Opening(
            PolyOps.Difference(fillArea,
                L.Ops.Offset(lower, w / 2, JoinStyle.Miter)), w);
        // Overhangs with an area under 2·w² are ignored. For example, w = 0.4 gives a threshold of
        // 0.32.
        if (over.Count == 0 || Math.Abs(PolyOps.Area(over)) < 2.0 * w * w) return;
        // rings of the lower layer offset step by step, closed with a repeated first point
        // and clipped to the overhang area; every other pass is reversed.
        Box2 bb = Geo.Bounds(over);
        double span = Math.Sqrt(bb.Width * bb.Width + bb.Height * bb.Height) + w;
        // The pass count is capped at 2000 as well as stopped at span, the bounds diagonal plus w.
        for (int n = 0; n < 2000; n++)
        {
            // Ring distances start half a spacing past w/2. For example, with w = 0.4 and sp =
            // 0.35, n = 0 gives 0.375 and n = 1 gives 0.725.
            double off = w / 2 + sp * (n + 0.5);
            if (off > span) break;
            List<List<Vec2>> clipped = PolyOps.ClipLines(
                L.Ops.Offset(lower, off, JoinStyle.Round)
                    .SelectMany(Geo.Rings).Select(r => { var l = new List<Vec2>(r); if (l.Count > 0) l.Add(l[0]); return l; }).ToList(),
                over)
                .Where(a => a.Count >= 2 && Geo.Length(a, false) > w).ToList();
            if (clipped.Count == 0)
            {
                // An empty first pass is skipped. An empty later pass means the rings have left
                // the overhang, so the loop stops.
                if (n > 0) break;
                continue;
            }
            // Odd passes run backwards, so consecutive arcs alternate direction.
            if ((n & 1) == 1)
                foreach (List<Vec2> a in clipped) a.Reverse();
            iw.OverhangArcs.AddRange(clipped);
        }
        if (iw.OverhangArcs.Count == 0) return;
        // remove the overhang area from the fill (gives way to the extra arcs)
        foreach (FillKind k in iw.Fill.Keys.ToList())
            iw.Fill[k] = iw.Fill[k].Count == 0 ? iw.Fill[k]
                : PolyOps.Difference(iw.Fill[k], over);
    }

    private static void SplitFill(ObjectJob o, LayerJob L, IslandWork iw,
        List<ExPolygon> isl, List<ExPolygon> topVis, List<ExPolygon> topHid,
        List<ExPolygon> botVis, List<ExPolygon> botHid, List<ExPolygon> bridgeAll,
        double infillW, double solidW, double topW)
    {
        ToolpathSettings s = o.S;

        // Every FillKind gets an empty list before the early return. Later lookups by kind
        // therefore always find an entry.
        foreach (FillKind k in System.Enum.GetValues(typeof(FillKind)))
            iw.Fill[k] = [];
        List<ExPolygon> fillBoundary = iw.FillBoundary;
        if (fillBoundary.Count == 0) return;

        // each kind gets its own patches, minus the patches already taken
        // interior bridges inside the island
        List<ExPolygon> bridge = PolyOps.Intersection(
            PolyOps.Intersection(bridgeAll, isl), fillBoundary);
        // bridge anchor = bridge dilated by twice the solid width ∩ fill boundary
        if (bridge.Count > 0)
            bridge = PolyOps.Intersection(L.Ops.Offset(bridge, 2 * solidW), fillBoundary);
        // Priority is bridge, then visible bottom, visible top, hidden solid, and finally sparse.
        // Each kind only gets what the earlier kinds left in done.
        List<ExPolygon> done = new(bridge);
        // exposed bottom solid
        List<ExPolygon> botVisV = Sub(PolyOps.Intersection(PolyOps.Intersection(botVis, isl), fillBoundary), done);
        done.AddRange(botVisV);
        List<ExPolygon> topVisV = Sub(PolyOps.Intersection(PolyOps.Intersection(topVis, isl), fillBoundary), done);
        done.AddRange(topVisV);
        // covered top + bottom: internal solid
        List<ExPolygon> hidden = new(topHid);
        hidden.AddRange(botHid);
        List<ExPolygon> solidV = hidden.Count > 0
            ? Sub(PolyOps.Intersection(PolyOps.Intersection(PolyOps.Union(hidden), isl), fillBoundary), done)
            : [];
        done.AddRange(solidV);

        // leftover infill
        List<ExPolygon> sparse = done.Count > 0
            ? PolyOps.Difference(fillBoundary, PolyOps.Union(done))
            : new List<ExPolygon>(fillBoundary);
        // region-specific Sparse settings: full density or every n-th layer solid turns
        // the leftover solid; small leftovers below SolidBelowArea become solid too.
        ToolpathSettings rs = RegionSettingsFor(o, L, FillKind.Sparse);
        if (sparse.Count > 0)
        {
            // A density of 0.999 or more counts as full. With SolidEveryLayers = 3, surface
            // indices 2, 5, 8 and so on turn their sparse area solid.
            if (rs.Density >= 0.999
                || (rs.SolidEveryLayers > 0 && L.Surface.Index % rs.SolidEveryLayers == rs.SolidEveryLayers - 1))
            {
                // every rs.SolidEveryLayers-th surface layer counts as solid
                solidV = PolyOps.Union(solidV, sparse);
                sparse = [];
            }
            else if (rs.SolidBelowArea > 0)
            {
                // patches with area < SolidBelowArea become Solid
                List<ExPolygon> below = [.. sparse.Where(e => Math.Abs(e.Area()) < rs.SolidBelowArea)];
                if (below.Count > 0)
                {
                    solidV = PolyOps.Union(solidV, below);
                    sparse = [.. sparse.Where(e => Math.Abs(e.Area()) >= rs.SolidBelowArea)];
                }
            }
        }

        // extract the parts of a patch narrower than SkinRemoveWidth; the patch keeps the rest
        List<ExPolygon> TooNarrow(ref List<ExPolygon> a)
        {
            if (a.Count == 0) return [];
            // Opening by half the width drops parts narrower than about SkinRemoveWidth. The
            // intersection keeps the result inside the original patch.
            List<ExPolygon> kept = PolyOps.Intersection(L.Ops.Opening(a, s.SkinRemoveWidth / 2), a);
            List<ExPolygon> removed = PolyOps.Difference(a, kept);
            a = kept;
            return removed;
        }

        // SkinRemoveWidth: skin too narrow to print goes back to the infill.
        if (s.SkinRemoveWidth > 0 && rs.Density > 0)
        {
            List<ExPolygon> skinNarrow = [];
            skinNarrow.AddRange(TooNarrow(ref topVisV));
            skinNarrow.AddRange(TooNarrow(ref botVisV));
            skinNarrow.AddRange(TooNarrow(ref solidV));
            if (skinNarrow.Count > 0) sparse = PolyOps.Union(sparse, skinNarrow);
        }

        // patch dilation by the overlap, kept inside the likewise dilated fill boundary
        double infillOv = s.InfillOverlapFrac * infillW;
        double skinOv = s.SkinOverlapFrac * solidW;
        List<ExPolygon> allPatches = [];
        allPatches.AddRange(bridge);
        allPatches.AddRange(botVisV);
        allPatches.AddRange(topVisV);
        allPatches.AddRange(solidV);
        MOps ops = L.Ops;
        // A zero or negative overlap returns the patch unchanged. Otherwise the dilation is
        // clipped to the fill boundary dilated by the same amount.
        List<ExPolygon> md(List<ExPolygon> a, double ov) => a.Count == 0 || ov <= 0 ? a
            : PolyOps.Intersection(ops.Offset(a, ov), ops.Offset(fillBoundary, ov));
        iw.Fill[FillKind.Bridge] = md(bridge, skinOv);
        // Each patch is dilated and then stripped of the undilated higher-priority patches.
        // Higher-priority skin can overlap into lower kinds, but not the other way round.
        iw.Fill[FillKind.Bottom] = Sub(md(botVisV, skinOv), bridge);
        // Top = topVisV ∖ (bridge ∪ botVisV)
        iw.Fill[FillKind.Top] = Sub(md(topVisV, s.SkinOverlapFrac * topW),
            PolyOps.Union(bridge, botVisV));
        iw.Fill[FillKind.Solid] = Sub(md(solidV, skinOv), PolyOps.Union([.. bridge, .. botVisV, .. topVisV]));
        // Sparse loses every undilated skin patch, so only the skin's overlap reaches into the
        // infill.
        iw.Fill[FillKind.Sparse] = sparse.Count > 0 ? Sub(md(sparse, infillOv), allPatches) : sparse;
    }

    private static List<ExPolygon> Sub(List<ExPolygon> a, List<ExPolygon> b) =>
        a.Count == 0 || b.Count == 0 ? a : PolyOps.Difference(a, b);

    /** @brief Per-region settings value, or object-wide default. */
    public static ToolpathSettings RegionSettingsFor(ObjectJob o, LayerJob L, FillKind kind)
    {
        foreach (var region in L.Slice.Regions)
            if (region.Overrides is not null
                && (kind == FillKind.Sparse ? region.Kind == RegionKind.Internal
                    : region.Kind != RegionKind.Internal))
                return o.For(region.Overrides);
        return o.S;
    }
}
