/*
 * Walls.Generate turns one island (outer contour plus holes) into wall loops by insetting it
 * repeatedly, so each layer becomes the next step's input. Along the way it collects thin-wall and
 * gap-fill centerlines from the medial axis of leftover strips, and each loop it keeps is added
 * through AddLoops. The area left inside the last kept loop, minus buffered gap fill and shrunk by
 * a seam and spacing margin, becomes FillBoundary. WidthMap carries per-vertex widths from one
 * closed polyline onto another's points by nearest segment.
 */
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;
using RALRAVIK.Contracts;
namespace RALRAVIK.Toolpath;

internal sealed class WallParams
{
    public double ExtWidth, PerimWidth, Height, MinFeature, MinBead, Nozzle;
    public double Resolution, SolidSpacing;
    public int Loops;
    public bool Precise, ThinWalls, Arachne, HasInfill = true, GapFill;
    public List<ExPolygon>? OneWallArea;
    public double GapFillMinLength, TransitionFilter;
    public MOps Ops = MOps.Plain;
    /// <summary>
    /// PerpMin and PerpMax divide the width bounds and length thresholds passed to MedialAxis and
    /// the line filters; at 1 they leave them unchanged.
    /// </summary>
    public double PerpMin = 1, PerpMax = 1;
    public double TransitionAngle = 10, TransitionLength = 0.4;
}

internal static class Walls
{
    private const double InsetOverlapTolerance = 0.2;
    private const double AxisTol = 0.005; // mm: толеранс на опростяване на медиалната ос
    public static WallResult Generate(ExPolygon island, WallParams p) // island е outer контура + дупките му
    {
        var r = new WallResult();
        var ops = p.Ops;
        double h = p.Height;
        double sExt = ToolpathSettings.FlowSpacing(p.ExtWidth, h);
        double sPerim = ToolpathSettings.FlowSpacing(p.PerimWidth, h);
        // Precise mode spaces the first two centerlines by nominal widths, otherwise by flow
        // spacings; e.g. widths 0.45 and 0.5 give dOuter 0.475 in precise mode.
        double dOuter = p.Precise ? 0.5 * (p.ExtWidth + p.PerimWidth) : 0.5 * (sExt + sPerim);
        double closeExt = sExt * 0.8;
        double closePerim = sPerim * 0.8;
        // A minimum width of 0.45 gives 0.075; 0.6 gives 0.1, which is clamped to 0.08.
        double minGt = Math.Clamp(Math.Min(p.ExtWidth, p.PerimWidth) / 6, 0.02, 0.08);
        int nLoops = p.Loops;
        var x = new List<ExPolygon> { island };
        if (nLoops <= 0)
        {
            r.FillBoundary = x;
            return r; // няма стени → пълният контур
        }
        var contracting = x;
        var gapFillArea = new List<ExPolygon>();
        List<ExPolygon>? firstLoop = null, secondLoop = null;
        bool oneWall = p.OneWallArea is { Count: > 0 };
        int last = -1;
        for (int k = 0; ; k++)
        {
            List<ExPolygon> layer;
            if (k == 0)
            {
                // The distances sum to -ExtWidth/2, so the net inset is half the external width,
                // with a -closeExt/2, +closeExt/2 pair in between.
                layer = ops.Offset2(contracting, -(p.ExtWidth / 2 + closeExt / 2), closeExt / 2);
                if (p.ThinWalls)
                {
                    // This is what the first loop, grown back by half its width, leaves uncovered.
                    // The extra 0.001 keeps slivers along shared edges from counting as gaps.
                    var gaps = ops.Opening(
                        PolyOps.Difference(contracting, ops.Offset(layer, p.ExtWidth / 2 + 0.001, JoinStyle.Round)),
                        p.MinFeature / 2);
                    if (gaps.Count > 0)
                    {
                        // Centerlines shorter than max(ExtWidth, 0.2)/PerpMax are discarded.
                        foreach (var line in MedialAxis.Compute(gaps, p.MinFeature / p.PerpMax, (p.ExtWidth + dOuter) / p.PerpMin, minGt, Math.Min(p.Resolution, AxisTol), 0.0))
                            if (line.Length() >= Math.Max(p.ExtWidth, InsetOverlapTolerance) / p.PerpMax)
                                r.ThinWalls.Add(line);
                    }
                }
            }
            else
            {
                // The second loop sits dOuter from the external one; every later loop steps by
                // sPerim.
                double w = k == 1 ? dOuter : sPerim;
                layer = ops.Offset2(contracting, -(w + closePerim / 2), closePerim / 2);
                if (p.GapFill)
                {
                    // The strip between this step's half-inset and the next layer grown back by
                    // w/2.
                    gapFillArea.AddRange(PolyOps.Difference(ops.Offset(contracting, -w / 2, JoinStyle.Round), ops.Offset(layer, w / 2 + 0.001, JoinStyle.Round))); // ниша между този и следващия loop
                }
            }
            // With gap fill and infill, an extra pass at k == nLoops runs only to collect gap-fill
            // area; this break stops it before it adds a loop.
            if (layer.Count == 0 || k >= nLoops) break;
            // When ops.M is set, the simplify tolerance is capped at 0.002.
            AddLoops(r, layer, k, k == 0 ? p.ExtWidth : p.PerimWidth, ops.M != null ? Math.Min(p.Resolution, 0.002) : p.Resolution);
            last = k;
            contracting = layer;
            if (k == 0)
            {
                firstLoop = layer;
                if (oneWall && nLoops > 1)
                {
                    // Inner loops are not generated inside OneWallArea; if nothing remains outside
                    // it, no further loops are made.
                    contracting = PolyOps.Difference(layer, p.OneWallArea);
                    if (contracting.Count == 0) break;
                }
            }
            if (k == 1) secondLoop = layer;
            if (k == nLoops - 1 && (!p.GapFill || !p.HasInfill)) break;
        }
        if (p.GapFill && gapFillArea.Count > 0)
        {
            // E.g. MinFeature 0.1 and PerimWidth 0.45 give 0.2*0.45*0.8 = 0.072, so width is 0.1.
            var width = Math.Max(p.MinFeature, InsetOverlapTolerance * p.PerimWidth * 0.8);
            var nozzle = 2 * sPerim;
            var merged = PolyOps.Union(gapFillArea);
            // This keeps the part of the merged strips that survives a width/2 opening but not the
            // nozzle-sized Offset2 pass.
            var gaps = PolyOps.Difference(ops.Opening(merged, width / 2), ops.Offset2(merged, -nozzle / 2, nozzle / 2 + 1e-3));
            if (gaps.Count > 0)
                foreach (var line in MedialAxis.Compute(gaps, width / p.PerpMax, nozzle / p.PerpMin, minGt, Math.Min(p.Resolution, AxisTol), 2 * nozzle / p.PerpMax))
                    if (line.Length() >= Math.Max(p.GapFillMinLength, 1e-3) / p.PerpMax)
                        r.GapFill.Add(line);
        }
        // No loop was kept because the first inset was empty, so there is nothing to fill.
        if (last < 0)
        {
            r.FillBoundary = new List<ExPolygon>();
            return r;
        }
        var fillArea = contracting;
        if (r.GapFill.Count > 0)
        {
            // Each gap-fill line is buffered by half its average width so infill does not overlap
            // it.
            var gapFillBuf = ClipperX.BufferEach(
                r.GapFill.Select(l => ((IReadOnlyList<Vec2>)l.P, l.W.Average() / 2, l.Closed)));
            fillArea = PolyOps.Difference(fillArea, gapFillBuf);
        }
        // The seam margin is half the spacing of the innermost loop actually kept.
        double dSeam = last == 0 ? sExt / 2 : sPerim / 2;
        double dStepF = p.SolidSpacing * 0.8;
        var infill = ops.Offset2(fillArea, -(dSeam + dStepF / 2), dStepF / 2);
        // Where OneWallArea stopped the inner loops, the band between the first loop's inner edge
        // and the second loop's outer edge has no wall, so it is added back to infill.
        if (oneWall && nLoops > 1 && firstLoop is not null)
        {
            var firstC = ops.Offset(firstLoop, -sExt / 2, JoinStyle.Round);
            var secondC = secondLoop is not null ? ops.Offset(secondLoop, p.PerimWidth / 2, JoinStyle.Round) : new List<ExPolygon>();
            var newly = ops.Opening(PolyOps.Difference(firstC, secondC), dStepF / 2);
            if (newly.Count > 0) infill = PolyOps.Union(infill, newly);
        }
        r.FillBoundary = infill;
        return r;
    }

    private static void AddLoops(WallResult r, List<ExPolygon> offs, int depth, double width, double tol)
    {
        foreach (var e in offs)
        {
            // Closed simplification; rings reduced below 3 points are dropped.
            var ol = Geo.Simplify(e.Contour.Points, tol, true);
            if (ol.Count >= 3) r.Loops.Add(new WallLoop { Pts = ol, Depth = depth, IsHole = false, Width = width });
            foreach (var h in e.Holes)
            {
                var hp = Geo.Simplify(h.Points, tol, true);
                if (hp.Count >= 3) r.Loops.Add(new WallLoop { Pts = hp, Depth = depth, IsHole = true, Width = width });
            }
        }
    }
}

internal sealed class WallResult
{
    public List<WallLoop> Loops = new();
    public List<ThickPolyline> ThinWalls = new();
    public List<ThickPolyline> GapFill = new();
    public List<ExPolygon> FillBoundary = new();
    public List<WallBead> Beads = new();
}

internal sealed class WallBead
{
    public List<Vec2> Pts = new();
    public int Depth;
    public List<double> W = new();
}

internal static class WidthMap
{
    public static List<double>? Remap(List<Vec2> oldPts, List<double>? oldW, List<Vec2> newPts)
    {
        // Returns null when widths are missing, mismatched in count, or fewer than 2 points exist.
        // The same point list is returned as is.
        if (oldW is null || oldW.Count != oldPts.Count || oldPts.Count < 2) return null;
        if (ReferenceEquals(oldPts, newPts) && oldW.Count == newPts.Count) return oldW;
        int n = oldPts.Count;
        var segs = new List<(Vec2, Vec2, int)>(n);
        // The old points are treated as a closed ring, so segment n-1 joins the last point back to
        // point 0. Each segment is tagged with its start index instead of a ring number.
        for (int i = 0; i < n; i++) segs.Add((oldPts[i], oldPts[(i + 1) % n], i));
        var grid = new SegmentGrid(segs, 0d);
        var W = new List<double>(newPts.Count);
        foreach (var p in newPts)
        {
            grid.Nearest(p, 1e9, out int e, out double tt);
            // i0 is the old vertex where the nearest segment starts.
            int i0 = e >= 0 ? grid.Ring(e) : 0; // e<0: няма намерен сегмент
            // Linear interpolation along that segment: tt 0.25 between widths 0.4 and 0.6 gives
            // 0.45.
            W.Add(oldW[i0] + (oldW[(i0 + 1) % n] - oldW[i0]) * Math.Clamp(tt, 0, 1));
        }
        return W;
    }
}
