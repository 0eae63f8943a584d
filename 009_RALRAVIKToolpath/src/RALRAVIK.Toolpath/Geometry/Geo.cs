/*
 * Static 2D helpers for the toolpath code: distances, cross products, interpolation and rotation
 * of `Vec2`, plus ring measures such as length, signed area and bounds. It also provides three
 * polyline simplifiers, arc-length parametrisation of rings, an even-odd point test and edge
 * densification. Offsets are delegated to `Core.Polygons.PolyOps`, and `Hash01` supplies
 * repeatable pseudo-random numbers, for example for the site jitter in the medial-axis code. The
 * members share no state; `Cumulative` must be built before `PointAt` or `Arc` can read positions
 * along a ring.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath.Geometry;

internal static class Geo
{
    public static double Dist(Vec2 a, Vec2 b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
    public static double Dist2(Vec2 a, Vec2 b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }
    /// <summary>
    /// Z component of (a−o)×(b−o): positive when b lies to the left of the direction o→a, zero when
    /// the three points are collinear.
    /// </summary>
    public static double Cross(Vec2 o, Vec2 a, Vec2 b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    public static Vec2 Lerp(Vec2 a, Vec2 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    /// <summary>
    /// Takes the cosine and sine already computed, so a caller rotating many points about the
    /// origin pays for the trig once.
    /// </summary>
    public static Vec2 Rot(Vec2 p, double c, double s) => new(p.X * c - p.Y * s, p.X * s + p.Y * c);
    public static double Length(IReadOnlyList<Vec2> p, bool closed = false)
    {
        double l = 0; for (int i = 1; i < p.Count; i++) l += Dist(p[i - 1], p[i]);
        if (closed && p.Count > 1) l += Dist(p[^1], p[0]);
        return l;
    }
    public static double SignedArea(IReadOnlyList<Vec2> p)
    {
        double a = 0; int n = p.Count;
        // Shoelace sum over every edge including the closing one; a counter-clockwise unit square
        // gives +1, the clockwise order gives −1.
        for (int i = 0; i < n; i++) { var u = p[i]; var v = p[(i + 1) % n]; a += u.X * v.Y - u.Y * v.X; }
        return a / 2;
    }
    public static Box2 Bounds(IEnumerable<Vec2> pts)
    {
        var b = Box2.Empty;
        foreach (Vec2 p in pts) b = b.Include(p);
        return b;
    }
    public static Box2 Bounds(IEnumerable<ExPolygon> ex)
    {
        var b = Box2.Empty;
        // Only contour points are read; hole vertices are not visited.
        foreach (var e in ex) foreach (Vec2 p in e.Contour.Points) b = b.Include(p);
        return b;
    }
    public static double PointSegDist2(Vec2 p, Vec2 a, Vec2 b, out double t)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, l2 = vx * vx + vy * vy;
        // t is the projection of p onto a→b clamped to [0,1], so the distance is to the nearest
        // point on the segment; a zero-length segment gives t = 0, the distance to a.
        t = l2 > 0 ? Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2, 0, 1) : 0;
        double dx = a.X + vx * t - p.X, dy = a.Y + vy * t - p.Y;
        return dx * dx + dy * dy;
    }
    public static bool SegSeg(Vec2 a, Vec2 b, Vec2 c, Vec2 d, out double t, out double u)
    {
        double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
        double den = rx * sy - ry * sx;
        double qpx = c.X - a.X, qpy = c.Y - a.Y;
        // Collinear / overlapping: no unique section point.
        if (Math.Abs(den) < 1e-18)
        {
            t = u = 0;
            // Parallel case: a nonzero cross product of (c−a) with the direction means the lines
            // are distinct and cannot meet.
            if (Math.Abs(qpx * ry - qpy * rx) > 1e-12) return false; // parallel, not collinear
            double l2 = rx * rx + ry * ry;
            if (l2 < 1e-24) return false;
            // Collinear case: c and d are projected onto a→b as parameters ta and tb, and the
            // segments overlap when [ta,tb] meets [0,1]; t is then the start of that overlap.
            double ta = (qpx * rx + qpy * ry) / l2;
            double tb = ta + (sx * rx + sy * ry) / l2;
            if (ta > tb) (ta, tb) = (tb, ta);
            if (tb < 0 || ta > 1) return false;
            t = Math.Max(0, ta); u = 0;
            return true;
        }
        t = (qpx * sy - qpy * sx) / den;
        u = (qpx * ry - qpy * rx) / den;
        // t runs along a→b and u along c→d; the 1e-12 slack lets a touch at an endpoint count
        // despite rounding.
        return t >= -1e-12 && t <= 1 + 1e-12 && u >= -1e-12 && u <= 1 + 1e-12;
    }
    public static List<Vec2> Simplify(List<Vec2> pts, double tol, bool closed)
    {
        if (pts.Count < 3 || tol <= 0) return new List<Vec2>(pts);
        if (closed)
        {
            int axis = 0; double best = -1;
            for (int i = 1; i < pts.Count; i++) { double d = Dist2(pts[0], pts[i]); if (d > best) { best = d; axis = i; } }
            var a = pts.GetRange(0, axis + 1); var b = pts.GetRange(axis, pts.Count - axis); b.Add(pts[0]);
            var sa = SimplifyOpen(a, tol); var sb = SimplifyOpen(b, tol);
            sa.RemoveAt(sa.Count - 1); sb.RemoveAt(sb.Count - 1);
            sa.AddRange(sb);
            // Falls back to the unchanged input rather than return a degenerate ring.
            if (sa.Count < 3) return new List<Vec2>(pts);
            return sa;
        }
        return SimplifyOpen(pts, tol);
    }
    /// <summary>Greedy single-pass simplification: each run is extended while every interior point stays
    /// within <paramref name="tol"/> of the chord and the run spans at most <paramref name="window"/> points.</summary>
    public static List<Vec2> SimplifyFast(List<Vec2> pts, double tol, int window = 64)
    {
        int n = pts.Count;
        if (n < 3) return new List<Vec2>(pts);
        var r = new List<Vec2>(n / 4 + 2) { pts[0] };
        int a = 0;
        double tol2 = tol * tol;
        for (int i = a + 2; i < n; i++)
        {
            bool keep = (i - a <= window);
            if (keep)
                for (int k = a + 1; k < i; k++)
                    if (PointSegDist2(pts[k], pts[a], pts[i], out _) > tol2) { keep = false; break; }
            if (!keep)
            {
                // The run broke at i, so the last point that still fit (i−1) becomes the new
                // anchor; setting i = a+1 makes the loop resume at a+2. Each test rechecks the
                // whole run, so `window` bounds the work per point.
                a = i - 1;
                r.Add(pts[a]);
                i = a + 1;
            }
        }
        r.Add(pts[n - 1]);
        return r;
    }
    private static List<Vec2> SimplifyOpen(List<Vec2> pts, double tol)
    {
        int n = pts.Count;
        if (n < 3) return new List<Vec2>(pts);
        var keep = new bool[n]; keep[0] = keep[n - 1] = true;
        // Douglas–Peucker with an explicit stack instead of recursion: the farthest interior point
        // beyond tol splits a span, and both halves are examined again. Endpoints are always kept.
        var st = new Stack<(int a, int b)>(); st.Push((0, n - 1));
        double tol2 = tol * tol;
        while (st.Count > 0)
        {
            var (aa, bb) = st.Pop();
            double dmax = -1; int idx = -1;
            for (int i = aa + 1; i < bb; i++)
            {
                double d = PointSegDist2(pts[i], pts[aa], pts[bb], out _);
                if (d > dmax) { dmax = d; idx = i; }
            }
            if (idx >= 0 && dmax > tol2)
            {
                keep[idx] = true;
                st.Push((aa, idx)); st.Push((idx, bb));
            }
        }
        var r = new List<Vec2>();
        for (int i = 0; i < n; i++) if (keep[i]) r.Add(pts[i]);
        return r;
    }
    /// <summary>Like <see cref="Simplify(List{Vec2},double,bool)"/> but also keeps vertices whose width value
    /// deviates from the straight connection by more than <paramref name="wtol"/>, so a linearly ramping-width
    /// contour keeps one vertex per change of slope (e.g. the crossing of two flanks) instead of being flattened.</summary>
    public static (List<Vec2> pts, List<double> ws) SimplifyThick(List<Vec2> pts, List<double> w, double tol, double wtol)
    {
        int n = pts.Count;
        if (n < 3) return (new List<Vec2>(pts), new List<double>(w));
        var keep = new bool[n]; keep[0] = keep[n - 1] = true;
        var st = new Stack<(int a, int b)>(); st.Push((0, n - 1));
        double tol2 = tol * tol;
        while (st.Count > 0)
        {
            var (aa, bb) = st.Pop();
            double dmax = -1; int idx = -1; bool viaWidth = false;
            for (int i = aa + 1; i < bb; i++)
            {
                double d = PointSegDist2(pts[i], pts[aa], pts[bb], out double t);
                // Expected width is interpolated with the same clamped t as the position
                // projection, and compared with the actual width.
                bool widthBreak = Math.Abs(w[aa] + (w[bb] - w[aa]) * t - w[i]) > wtol;
                // A width break scores above any squared distance, so it is always chosen as the
                // split point before geometric deviation.
                double score = widthBreak ? double.MaxValue / 4 : d;
                if (score > dmax) { dmax = score; idx = i; viaWidth = widthBreak; }
            }
            if (idx >= 0 && (dmax > tol2 || viaWidth))
            {
                keep[idx] = true;
                st.Push((aa, idx)); st.Push((idx, bb));
            }
        }
        var r = new List<Vec2>(); var rw = new List<double>();
        for (int i = 0; i < n; i++) if (keep[i]) { r.Add(pts[i]); rw.Add(w[i]); }
        return (r, rw);
    }
    public static IEnumerable<List<Vec2>> Rings(ExPolygon e)
    {
        // The contour comes first, then holes in order; ring indices used elsewhere rely on this
        // order.
        yield return e.Contour.Points;
        foreach (var h in e.Holes) yield return h.Points;
    }
    public static double[] Cumulative(IReadOnlyList<Vec2> ring, bool closed = true)
    {
        // A closed ring gets n+1 entries, the last being the full perimeter, which `PointAt` and
        // `Arc` read as cum[n].
        int n = ring.Count; var c = new double[closed ? n + 1 : n];
        for (int i = 1; i < n; i++) c[i] = c[i - 1] + Dist(ring[i - 1], ring[i]);
        if (closed) c[n] = c[n - 1] + Dist(ring[n - 1], ring[0]);
        return c;
    }
    public static Vec2 PointAt(IReadOnlyList<Vec2> ring, double[] cum, double s)
    {
        int n = ring.Count; double total = cum[n];
        if (total <= 0) return ring[0];
        // The position wraps around the perimeter, and negative values wrap too. The binary search
        // then finds the last vertex whose cumulative length ≤ s. For a unit square (cum
        // 0,1,2,3,4), s = 5.5 wraps to 1.5, giving lo = 1 and f = 0.5: the middle of edge 1→2.
        s %= total; if (s < 0) s += total;
        int lo = 0, hi = n - 1;
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (cum[mid] <= s) lo = mid; else hi = mid - 1; }
        double seg = cum[lo + 1] - cum[lo];
        double f = seg > 0 ? (s - cum[lo]) / seg : 0;
        return Lerp(ring[lo], ring[(lo + 1) % n], f);
    }
    public static List<Vec2> Arc(IReadOnlyList<Vec2> ring, double[] cum, double s0, double s1)
    {
        int n = ring.Count; double total = cum[n];
        var outp = new List<Vec2> { PointAt(ring, cum, s0) };
        if (total <= 0) return outp;
        double a = s0 % total; if (a < 0) a += total;
        // The span is measured forward from s0 modulo the perimeter, so s1 < s0 still walks
        // forward across the seam.
        double d = (s1 - s0) % total; if (d < 0) d += total;
        int lo = 0, hi = n - 1;
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (cum[mid] <= a) lo = mid; else hi = mid - 1; }
        for (int k = lo + 1; k <= lo + n; k++)
        {
            int idx = k % n;
            // k/n counts completed laps, which keeps sAbs increasing past the wrap. On the unit
            // square with s0 = 3.5 and s1 = 0.5: d = 1, vertex 0 is added at sAbs 4, and the walk
            // stops at vertex 1 (sAbs 5) before the end point at 0.5.
            double sAbs = cum[idx] + total * (k / n);
            if (sAbs - a >= d - 1e-9) break;
            outp.Add(ring[idx]);
        }
        outp.Add(PointAt(ring, cum, a + d));
        return outp;
    }
    public static double Area(IEnumerable<ExPolygon> ex)
    {
        double a = 0; foreach (var e in ex) a += e.Area(); return a;
    }
    public static bool Inside(IEnumerable<ExPolygon> ex, Vec2 p)
    {
        bool inside = false;
        foreach (var e in ex)
            foreach (var ring in Rings(e))
            {
                int n = ring.Count;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    var a = ring[i]; var b = ring[j];
                    // Even-odd ray cast toward +X across every ring of every polygon together, so
                    // crossing a hole boundary flips the result back to outside.
                    if ((a.Y > p.Y) != (b.Y > p.Y) && a.X + (p.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X) > p.X)
                        inside = !inside;
                }
            }
        return inside;
    }
    public static List<Vec2> Densify(IReadOnlyList<Vec2> p, double maxLen, bool closed)
    {
        var outp = new List<Vec2>(); int n = p.Count; if (n == 0) return outp;
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            Vec2 a = p[i], b = p[(i + 1) % n];
            outp.Add(a);
            double l = Dist(a, b);
            int k = (int)Math.Ceiling(l / maxLen);
            for (int j = 1; j < k; j++) outp.Add(Lerp(a, b, (double)j / k));
        }
        if (!closed) outp.Add(p[^1]);
        return outp;
    }
    public static List<ExPolygon> Offset(IEnumerable<ExPolygon> a, double d)
        => Core.Polygons.PolyOps.Offset(a, d, Core.Polygons.JoinStyle.Square);
    public static List<ExPolygon> OffsetRound(IEnumerable<ExPolygon> a, double d)
        => Core.Polygons.PolyOps.Offset(a, d, Core.Polygons.JoinStyle.Round);
    /// <summary>
    /// Offsets by d1, then offsets that result by d2, both with square joins.
    /// </summary>
    public static List<ExPolygon> Offset2(IEnumerable<ExPolygon> a, double d1, double d2)
        => Core.Polygons.PolyOps.Offset(Core.Polygons.PolyOps.Offset(a, d1, Core.Polygons.JoinStyle.Square), d2, Core.Polygons.JoinStyle.Square);

    /// <summary>Deterministic 64 bit mix → [0,1).</summary>
    public static double Hash01(long a, long b = 0, long c = 0)
    {
        unchecked
        {
            // Mixes the three inputs with wrapping multiplications, so the same arguments always
            // give the same value.
            ulong z = (ulong)(a * (long)0x9E3779B97F4A7C15 ^ (b + 0x632BE59BD9B4E019) * (long)0xBF58476D1CE4E5B9 ^ (c + 0x1234567) * (long)0x94D049BB133111EB);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            z ^= z >> 31;
            // The top 53 bits are scaled by 2^-53, which fills a double's mantissa exactly and
            // keeps the result below 1.
            return (z >> 11) * (1.0 / (1UL << 53));
        }
    }
}
