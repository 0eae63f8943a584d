/*
 * Picks bridging directions. DetectAngle grows the bridge area, intersects it with the lower layer
 * to get support, and builds candidate angles: every 5° plus the perpendicular of each long
 * support edge. Score lays parallel probe lines at a candidate angle, clips them to the grown area
 * and measures the share of line length anchored in support at both ends, or at one end. Without
 * support, the angle whose longest line is shortest wins. InternalBridgeAngle uses only the lower
 * sparse pattern and angle, and picks the whole degree most crosswise to all of its fill
 * directions.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// 桥接角度：自动检测最佳桥角与内桥角。
internal static class Bridges
{
    // ---------- Bridge（DetectAngle）：自动寻最佳桥角 ----------
    /// 从 bridge（待桥接区）和 lower（下层有支撑的区域）推 coverage 最大的角度。
    /// 不可桥接（bridge 空）回 0。
    public static double DetectAngle(List<ExPolygon> bridge, List<ExPolygon> lower,
        double spacing, out double coverage, bool? oneSided = null)
    {
        coverage = 0;
        if (bridge.Count == 0) return 0; // non-bridgeable
        // Growing by three spacings lets the area reach into surrounding support, so the
        // intersection below yields anchor zones around the bridge rim.
        var grown = Geo.Offset(bridge, 3 * spacing);
        var supported = PolyOps.Intersection(grown, lower);
        // 探针间距随桥的大小缩放
        var bb = Geo.Bounds(grown);
        // Probe pitch example: with spacing 0.4 and grown bounds 60×30, the pitch is max(0.4,
        // 60/120) = 0.5, about 120 lines across the longer side and never finer than spacing.
        double probe = Math.Max(spacing, Math.Max(bb.Width, bb.Height) / 120.0);

        var candidates = new List<double>();
        // Base candidates are 0, 5, …, 175, which is 36 angles.
        for (int i = 0; i < 180; i += 5) candidates.Add(i);
        foreach (var p in supported)
            foreach (var ring in Geo.Rings(p))
                for (int k = 0; k < ring.Count; k++)
                {
                    var a = ring[k]; var b = ring[(k + 1) % ring.Count];
                    if (Geo.Dist(a, b) < 4 * spacing) continue; // ignore small edges
                    // Adding 90 makes lines cross the edge instead of running along it; for
                    // example, an edge along +X gives 0 + 90 = 90.
                    double ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI + 90;
                    // Folds into [0,180), since θ and θ+180 give the same lines; for example, -30
                    // → -30 + 180 = 150 → 150.
                    ang = (ang % 180 + 180) % 180;
                    // Angles within 0.5° of an existing candidate are not added again.
                    if (!candidates.Any(c => Math.Abs(c - ang) < 0.5)) candidates.Add(ang);
                }

        // 无支撑区：取最长线最短的角度
        if (supported.Count == 0)
        {
            double arb = 0, minDist = double.MaxValue;
            foreach (var l in candidates)
            {
                // With null anchors Score reports no coverage, only the longest clipped line
                // length.
                var (_, _, d) = Score(grown, null, l, probe);
                if (d < minDist) { minDist = d; arb = l; }
            }
            return arb;
        }

        var anchors = SegmentGrid.FromExPolygons(supported);

        double best;
        if (oneSided == true) return EvalHalf(single: true, out coverage);
        best = EvalHalf(single: false, out coverage);
        // Only a null oneSided allows the fallback: when two-end coverage is under 5%, one-end
        // anchoring is tried instead; false keeps the two-end result.
        if (oneSided is null && coverage < 0.05) best = EvalHalf(single: true, out coverage);
        return best;

        // 候选角中取覆盖率最高者，持平时取最长线最短者；single 时一端锚定即算覆盖
        double EvalHalf(bool single, out double cov0)
        {
            double bestCov = -1, chosen = 0, bestLong = double.MaxValue;
            foreach (var c in candidates)
            {
                var (cov, _, longest) = Score(grown, anchors, c, probe, oneEnd: single);
                // A candidate wins when its coverage is more than 0.01 better; within 0.01 the
                // shorter longest line wins. Max keeps the bar from dropping when a tie-break
                // picks slightly lower coverage.
                if (cov > bestCov + 0.01 || (Math.Abs(cov - bestCov) <= 0.01 && longest < bestLong))
                { chosen = c; bestLong = longest; bestCov = Math.Max(bestCov, cov); }
            }
            cov0 = bestCov;
            return chosen;
        }
    }

    private static (double cov, double total, double longest) Score(List<ExPolygon> area, SegmentGrid? anchors,
        double angleDeg, double probe, bool oneEnd = false)
    {
        // The context gives the pattern generator the probe pitch as both spacing and width, with
        // no surface.
        var ctx = new RALRAVIK.Toolpath.Infill.PatternContext
        {
            Surface = NullSurface.Instance,
            Spacing = probe,
            Width = probe,
        };
        var lines = new List<List<Vec2>>();
        // The line family spans the area's bounds enlarged by 1, so the lines reach past every
        // edge before clipping.
        RALRAVIK.Toolpath.Infill.Patterns.Family(lines, Geo.Bounds(area).Expand(1), angleDeg,
            probe, probe / 2, ctx, 0);
        var clipped = PolyOps.ClipLines(lines, area);
        double covered = 0, totalLen = 0, longest = 0;
        foreach (var l in clipped)
        {
            if (l.Count < 2) continue;
            // Only the first and last points are used, so each piece's length is its straight
            // end-to-end distance.
            var a = l[0]; var b = l[^1];
            double len = Geo.Dist(a, b);
            if (len < 1e-6) continue;
            totalLen += len;
            if (anchors == null) longest = Math.Max(longest, len);
            else
            {
                var d = (b - a) / len;
                // Each end is tested a little inward, by min(half probe, quarter length); for
                // example, probe 0.5 and length 1 give 0.25, so short pieces are still sampled
                // inside themselves.
                double m = Math.Min(probe * 0.5, len * 0.25);
                bool a0 = anchors.Inside(a + d * m), a1 = anchors.Inside(b - d * m);
                // When anchors are given, longest tracks only covered lines.
                if (oneEnd ? (a0 || a1) : (a0 && a1)) { covered += len; longest = Math.Max(longest, len); }
            }
        }
        // When nothing survives clipping, coverage is 0.
        return (totalLen > 0 ? covered / totalLen : 0, totalLen, longest);
    }

    // ---------- Bridge angle（内部桥角度）----------
    /// 内桥角：取与下层稀疏填充各方向都最"横"（最小 |sin| 最大）的整数角度。
    public static double InternalBridgeAngle(string lowerPattern, double lowerAngle)
    {
        double[] fillDirs = lowerPattern switch
        {
            "grid" => [lowerAngle, lowerAngle + 90],
            "triangles" or "stars" or "cubic" or "trihexagon" or "adaptivecubic" or "supportcubic"
                => [lowerAngle, lowerAngle + 60, lowerAngle + 120],
            "octet" or "quartercubic" => [lowerAngle, lowerAngle + 90],
            "line" or "monotonic" or "monotonicline" or "rectilinear" or "alignedrectilinear"
                or "zigzag" => [lowerAngle],
            // 其它图案：用单向近似
            _ => [lowerAngle],
        };

        double preferred = lowerAngle + 90;
        double best = -1, chosen = preferred;
        for (int d = 0; d < 180; d++)
        {
            double cand = d;
            // For each candidate, the smallest |sin| against any fill direction is taken, and the
            // maximum of these is kept. For grid at 0 (directions 0 and 90), 45° scores 0.707
            // against both, and 0° scores 0.
            double overlap = fillDirs.Min(a => Math.Abs(Math.Sin((cand - a) * Math.PI / 180)));
            // The strict comparison keeps the lowest degree among ties; for grid at 0, 45 and 135
            // tie and 45 is returned.
            if (overlap > best + 1e-9)
            {
                best = overlap;
                chosen = cand;
            }
        }
        return chosen;
    }
}
