using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing;

public sealed partial class Slicer
{
    /// <summary>A cylindrical surface's loops, unwrapped in (angle, z), folded onto one period
    /// [−πR, πR] of the unrolled wall. A loop that winds round the axis is closed down to a common
    /// baseline, so two such loops bound the band between them by their winding. Every polygon is
    /// repeated at whole periods over the strip, the copies are united by winding and clipped to it.</summary>
    internal static List<ExPolygon> FoldPeriodic(List<ChainedLoop> loops, CylindricalSurface cyl, FillMode fill)
    {
        double period = 2 * Math.PI * cyl.Radius, half = period / 2;
        var polys = new List<Polygon2>();
        // A loop with fewer than three points is kept only if it winds round the axis, since it
        // still bounds a band once closed to the baseline.
        var all = loops.Where(l => l.Points.Count >= 3 || l.Winding != 0).ToList();
        if (all.Count == 0) return new List<ExPolygon>();
        // One unit beyond the extreme mapped points. y0 is the shared baseline, and with y1 it
        // bounds the clipping strip.
        double y0 = all.Min(l => l.Points.Min(p => p.Y)) - 1, y1 = all.Max(l => l.Points.Max(p => p.Y)) + 1;
        foreach (var l in all)
        {
            var pts = l.Points.Select(p => cyl.UVFromMapped(p.X, p.Y)).ToList();
            if (l.Winding != 0)
            {
                // Repeats the start shifted by Winding whole periods (Winding −1 adds −2πR), then
                // drops to y0 and returns under the start.
                var end = new Vec2(pts[0].X + l.Winding * period, pts[0].Y);
                pts.AddRange([end, new Vec2(end.X, y0), new Vec2(pts[0].X, y0)]);
            }
            double lo = pts.Min(p => p.X), hi = pts.Max(p => p.X);
            // Every whole-period shift that makes [lo, hi] overlap [−half, half]. For R = 50
            // (period ≈ 314.16), lo = −10 and hi = 500 give k = −2..0.
            for (int k = (int)Math.Ceiling((-half - hi) / period); k <= (int)Math.Floor((half - lo) / period); k++)
                polys.Add(new Polygon2(pts.Select(p => new Vec2(p.X + k * period, p.Y))));
        }
        var strip = new List<ExPolygon> { Poly2.Rect(new Box2(new Vec2(-half, y0), new Vec2(half, y1))) };
        return PolyOpsX.Intersect(PolyOps.Union(polys, fill == FillMode.EvenOdd), strip);
    }
}
