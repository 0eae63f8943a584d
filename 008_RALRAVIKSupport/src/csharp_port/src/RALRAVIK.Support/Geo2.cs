/*
 * Static 2D geometry helpers over Polygon2 and ExPolygon: polygon construction, convex hull,
 * even–odd containment, nearest boundary point, clipping a triangle at a height, bounds, rotation
 * and offset wrappers. Each ring is walked as closed, with index j trailing i so the last vertex
 * pairs with the first. InsideFast gives the same containment answer as Inside but builds its
 * banded edge index once per list instance, so later changes to that list or its polygons are not
 * seen by it.
 */
namespace RALRAVIK.Support;

using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

internal static class Geo2
{
    /// <summary>
    /// Vertices sit on the circle at equal angles from angle 0; e.g. seg=4, r=1 at the origin gives
    /// (1,0),(0,1),(-1,0),(0,-1).
    /// </summary>
    public static Polygon2 Circle(Vec2 c, double r, int seg = 16)
    {
        Polygon2 p = new();
        for (int i = 0; i < seg; i++)
        {
            double a = 2 * Math.PI * i / seg;
            p.Points.Add(new Vec2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
        }
        return p;
    }

    public static List<ExPolygon> Ex(Polygon2 p)
    {
        // Reverses the caller's polygon in place when its signed area is negative, then wraps it
        // as one ExPolygon with no holes.
        if (p.SignedArea() < 0)
            p.Points.Reverse();
        return new List<ExPolygon> { new() { Contour = p } };
    }

    /// <summary>Convex hull: monotone chain.</summary>
    public static List<Vec2> Hull(IEnumerable<Vec2> pts)
    {
        // Fewer than three distinct points are returned sorted, without a hull check.
        List<Vec2> p = pts.Distinct().OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
        if (p.Count < 3)
            return p;
        List<Vec2> h = new();
        // Pass 0 builds the lower chain over ascending points and pass 1 the upper chain over
        // descending points; start keeps pops from reaching into the previous chain.
        for (int dir = 0; dir < 2; dir++)
        {
            int start = h.Count;
            IEnumerable<Vec2> seq = dir == 0 ? p : p.AsEnumerable().Reverse();
            foreach (Vec2 x in seq)
            {
                // Pops while the last two points and the candidate make no strict left turn (cross
                // ≤ 0), so collinear points are dropped.
                while (h.Count >= start + 2 && (h[^1] - h[^2]).Cross(x - h[^2]) <= 0)
                    h.RemoveAt(h.Count - 1);
                h.Add(x);
            }
            // The last point of each chain is the first of the other, so it is removed to avoid a
            // duplicate.
            h.RemoveAt(h.Count - 1);
        }
        return h;
    }

    /// <summary>Even–odd point-in-polygon test.</summary>
    public static bool Inside(Polygon2 poly, Vec2 p)
    {
        bool inside = false;
        List<Vec2> pts = poly.Points;
        // A horizontal ray toward +X is cast and crossings are counted; the Y test fails for
        // horizontal edges, so the division never sees a zero Y span.
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) &&
                p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                inside = !inside;
        }
        return inside;
    }

    public static bool Inside(ExPolygon e, Vec2 p) =>
        Inside(e.Contour, p) && !e.Holes.Any(h => Inside(h, p));

    public static bool Inside(IEnumerable<ExPolygon> a, Vec2 p) => a.Any(e => Inside(e, p));

    /// <summary>
    /// Keyed by list reference: an equal but distinct list builds its own Slabs, and an entry lives
    /// only while its list does.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<List<ExPolygon>, Slabs> SlabCache = new();

    sealed class Slabs
    {
        readonly double _x0, _y0, _x1, _y1, _dy;
        readonly List<(Vec2 a, Vec2 b)>[] _s;

        public Slabs(List<ExPolygon> a)
        {
            var (lo, hi) = Bounds(a);
            _x0 = lo.X;
            _y0 = lo.Y;
            _x1 = hi.X;
            _y1 = hi.Y;
            // One band per eight vertices, clamped to 1..512; e.g. 100 vertices give 12 bands and
            // 5000 give 512.
            int bands = Math.Clamp(a.Sum(e => e.Contour.Points.Count + e.Holes.Sum(h => h.Points.Count)) / 8, 1, 512);
            // The 1e-9 floor avoids division by zero when the area has no Y extent.
            _dy = Math.Max(1e-9, (_y1 - _y0) / bands);
            _s = new List<(Vec2, Vec2)>[bands];
            for (int i = 0; i < bands; i++)
                _s[i] = new();
            foreach (ExPolygon e in a)
                foreach (Polygon2 p in e.Holes.Prepend(e.Contour))
                {
                    List<Vec2> pts = p.Points;
                    for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                    {
                        // Each edge goes into every band its Y span touches; bounds come from
                        // contours only, so hole vertices beyond them clamp into the end bands.
                        int from = Math.Clamp((int)((Math.Min(pts[i].Y, pts[j].Y) - _y0) / _dy), 0, bands - 1);
                        int to = Math.Clamp((int)((Math.Max(pts[i].Y, pts[j].Y) - _y0) / _dy), 0, bands - 1);
                        for (int b = from; b <= to; b++)
                            _s[b].Add((pts[j], pts[i]));
                    }
                }
        }

        public bool Inside(Vec2 p)
        {
            // Points outside the contour bounding box are rejected; points on its edges still go
            // through the crossing test.
            if (p.X < _x0 || p.X > _x1 || p.Y < _y0 || p.Y > _y1)
                return false;
            bool inside = false;
            // Only the band holding p.Y is scanned; an edge not spanning p.Y fails the crossing
            // test anyway, so the count matches a scan of all rings.
            foreach ((Vec2 a, Vec2 b) in _s[Math.Clamp((int)((p.Y - _y0) / _dy), 0, _s.Length - 1)])
                if ((b.Y > p.Y) != (a.Y > p.Y) &&
                    p.X < (a.X - b.X) * (p.Y - b.Y) / (a.Y - b.Y) + b.X)
                    inside = !inside;
            return inside;
        }
    }

    /// <summary>Fast point-in-area test for many queries against a fixed area: edges are bucketed into
    /// horizontal bands, cached per area list. Even–odd rule, so holes are outside.</summary>
    public static bool InsideFast(List<ExPolygon> areas, Vec2 p)
    {
        // An empty list returns before the cache, where Bounds would yield MaxValue/MinValue
        // extents.
        if (areas.Count == 0)
            return false;
        return SlabCache.GetValue(areas, a => new Slabs(a)).Inside(p);
    }

    /// <summary>Nearest point on the region's boundary (outer + holes).</summary>
    public static (double dist, Vec2 pt) Closest(IEnumerable<ExPolygon> areas, Vec2 p)
    {
        double best = double.MaxValue;
        // With no rings the result is (double.MaxValue, p).
        Vec2 bp = p;
        foreach (ExPolygon e in areas)
            foreach (Polygon2 p2 in e.Holes.Prepend(e.Contour))
            {
                List<Vec2> pts = p2.Points;
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                {
                    Vec2 a = pts[j], ab = pts[i] - a;
                    double l2 = ab.Dot(ab);
                    // t is the projection of p onto edge a→b, clamped to [0,1]; e.g. a=(0,0),
                    // b=(2,0), p=(3,1) gives t=1.5→1, c=(2,0), d=√2. Zero-length edges use a.
                    double t = l2 > 0 ? Math.Clamp((p - a).Dot(ab) / l2, 0, 1) : 0;
                    Vec2 c = a + ab * t;
                    double d = (p - c).Length;
                    if (d < best)
                    {
                        best = d;
                        bp = c;
                    }
                }
            }
        return (best, bp);
    }

    /// <summary>Keep the part of a triangle that lies above plane z, projected to XY.</summary>
    public static Polygon2? ClipAbove(Vec3 a, Vec3 b, Vec3 c, double z)
    {
        Vec3[] v = { a, b, c };
        List<Vec2> o = new(4);
        // Each edge p→q keeps p if it is above z and adds the crossing point when p and q are on
        // different sides, so a triangle yields 3 or 4 vertices; a vertex exactly at z counts as
        // below.
        for (int i = 0; i < 3; i++)
        {
            Vec3 p = v[i], q = v[(i + 1) % 3];
            bool pi = p.Z > z, qi = q.Z > z;
            if (pi)
                o.Add(p.XY);
            if (pi != qi)
            {
                // q.Z − p.Z is nonzero because exactly one endpoint is above z; e.g. p.Z=0, q.Z=2,
                // z=1 gives t=0.5.
                double t = (z - p.Z) / (q.Z - p.Z);
                o.Add(new Vec2(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
            }
        }
        if (o.Count < 3)
            return null;
        Polygon2 r = new(o);
        double area = r.SignedArea();
        // Near-zero projected area (e.g. a vertical triangle seen from above) returns null; kept
        // results get positive signed area.
        if (Math.Abs(area) < 1e-8)
            return null;
        if (area < 0)
            r.Points.Reverse();
        return r;
    }

    public static (Vec2 lo, Vec2 hi) Bounds(IEnumerable<ExPolygon> a)
    {
        // Holes are ignored; empty input gives lo=(MaxValue, MaxValue) and hi=(MinValue,
        // MinValue).
        double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
        foreach (ExPolygon e in a)
            foreach (Vec2 p in e.Contour.Points)
            {
                x0 = Math.Min(x0, p.X);
                y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X);
                y1 = Math.Max(y1, p.Y);
            }
        return (new Vec2(x0, y0), new Vec2(x1, y1));
    }

    public static List<ExPolygon> Rotate(IEnumerable<ExPolygon> a, double ang)
    {
        double c = Math.Cos(ang), s = Math.Sin(ang);
        // Rotates about the origin by ang radians and builds new polygons, leaving the input
        // unchanged.
        Vec2 R(Vec2 v) => new(c * v.X - s * v.Y, s * v.X + c * v.Y);
        return a.Select(e =>
        {
            ExPolygon r = new() { Contour = new Polygon2(e.Contour.Points.Select(R)) };
            foreach (Polygon2 h in e.Holes)
                r.Holes.Add(new Polygon2(h.Points.Select(R)));
            return r;
        }).ToList();
    }

    public static Vec2 Rot(Vec2 v, double ang)
    {
        double c = Math.Cos(ang), s = Math.Sin(ang);
        return new Vec2(c * v.X - s * v.Y, s * v.X + c * v.Y);
    }

    /// <summary>
    /// When |d| &lt; 1e-7 the input is only unioned, not offset.
    /// </summary>
    public static List<ExPolygon> Grow(IEnumerable<ExPolygon> a, double d, JoinStyle j = JoinStyle.Miter) =>
        Math.Abs(d) < 1e-7 ? PolyOps.Union(a) : PolyOps.Offset(a, d, j);

    public static List<ExPolygon> DropSmall(List<ExPolygon> a, double minArea) =>
        a.Where(e => e.Area() >= minArea).ToList();

    /// <summary>
    /// Also empty when polygons exist but their total area is below 1e-6.
    /// </summary>
    public static bool Empty(List<ExPolygon> a) => a.Count == 0 || PolyOps.Area(a) < 1e-6;
}
