namespace RALRAVIK.Core;

using RALRAVIK.Contracts;

/// <summary>Convex hull + small 2‑D polygon helpers over <see cref="Vec2"/>.</summary>
public static class ConvexHull2D
{
    // ---------------------------------------------------------------- hull

    /// <summary>Counter‑clockwise convex hull (Andrew monotone chain). Inputs with fewer than three distinct points return the distinct points.</summary>
    public static List<Vec2> Hull(IEnumerable<Vec2> points)
    {
        // Duplicates are removed first so no chain gets a zero-length edge and the n < 3 check
        // counts distinct points only.
        var pts = points.Distinct().ToList();
        int n = pts.Count;
        if (n < 3) return pts;
        // Sorting by X, then Y, makes the first and last points hull vertices, so both chains
        // start and end on them.
        pts.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));

        // The lower chain holds at most n points and the upper chain adds at most n − 1, so 2n
        // slots always suffice.
        var hull = new Vec2[2 * n];
        int k = 0;
        // A cross product of zero or less pops the point, so collinear boundary points and
        // clockwise turns are dropped.
        for (int i = 0; i < n; i++)                 // lower chain
        {
            while (k >= 2 && (hull[k - 1] - hull[k - 2]).Cross(pts[i] - hull[k - 2]) <= 0) k--;
            hull[k++] = pts[i];
        }
        // t = k + 1 stops the upper chain from popping the lower chain's points.
        for (int i = n - 2, t = k + 1; i >= 0; i--)  // upper chain
        {
            while (k >= t && (hull[k - 1] - hull[k - 2]).Cross(pts[i] - hull[k - 2]) <= 0) k--;
            hull[k++] = pts[i];
        }
        // The last point pushed is pts[0] again, closing the loop. For a unit square k is 5 and
        // four vertices are returned.
        return hull.Take(k - 1).ToList();
    }

    /// <summary>XY footprint of a mesh's used vertices (z dropped).</summary>
    public static List<Vec2> FootprintXY(TriangleMesh mesh, Transform3? t = null)
    {
        // Only vertices referenced by triangles count, so stray vertices never widen the
        // footprint.
        bool[] used = MeshMath.UsedVertices(mesh);
        var pts = new List<Vec2>();
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            if (!used[i]) continue;
            var p = t is null ? mesh.Vertices[i] : t.Apply(mesh.Vertices[i]);
            pts.Add(new Vec2(p.X, p.Y));
        }
        return Hull(pts);
    }

    // ---------------------------------------------------------------- polygon ops

    /// <summary>Signed area (CCW positive) by shoelace.</summary>
    public static double SignedArea(IReadOnlyList<Vec2> poly)
    {
        double a = 0;
        // Unit square (0,0),(1,0),(1,1),(0,1): the crosses are 0, 1, 1, 0, giving 2 / 2 = 1. An
        // empty list gives 0.
        for (int i = 0, n = poly.Count; i < n; i++)
            a += poly[i].Cross(poly[(i + 1) % n]);
        return a / 2.0;
    }

    /// <summary>Centroid of a simple polygon (area‑weighted; falls back to vertex mean for degenerates).</summary>
    public static Vec2 Centroid(IReadOnlyList<Vec2> poly)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0, n = poly.Count; i < n; i++)
        {
            var p = poly[i]; var q = poly[(i + 1) % n];
            double f = p.Cross(q);
            a += f; cx += (p.X + q.X) * f; cy += (p.Y + q.Y) * f;
        }
        // An empty or collinear polygon gives a near zero; dividing by it would blow up. The
        // threshold is absolute, not scaled to the polygon.
        if (Math.Abs(a) < 1e-12)
        {
            if (poly.Count == 0) return Vec2.Zero;
            Vec2 s = Vec2.Zero; foreach (var p in poly) s += p;
            return s / poly.Count;
        }
        // a is twice the area, so 3a equals the 6·area of the centroid formula.
        return new Vec2(cx / (3 * a), cy / (3 * a));
    }

    /// <summary>Minkowski sum of two <b>convex CCW</b> polygons, via edge‑angle merge, then re‑hulled.</summary>
    public static List<Vec2> MinkowskiSum(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        // An empty operand returns a copy of the other polygon, not an empty sum.
        if (a.Count == 0) return b.ToList();
        if (b.Count == 0) return a.ToList();
        // The sum of both lowest vertices is the lowest vertex of the result, so walking from
        // there merges edges in angle order.
        int ia = Lowest(a), ib = Lowest(b);
        int na = a.Count, nb = b.Count;
        var raw = new List<Vec2>(na + nb);
        int i = 0, j = 0;
        while (i < na || j < nb)
        {
            raw.Add(a[(ia + i) % na] + b[(ib + j) % nb]);
            Vec2 ea = a[(ia + i + 1) % na] - a[(ia + i) % na];
            Vec2 eb = b[(ib + j + 1) % nb] - b[(ib + j) % nb];
            double cross = ea.Cross(eb);
            // Positive cross means a's edge turns less and goes first. Parallel edges advance
            // both. Once one side is exhausted only the other advances.
            if (j >= nb || (i < na && cross > 0)) i++;
            else if (i >= na || cross < 0) j++;
            else { i++; j++; }
        }
        // Re-hulling removes collinear vertices left by the merge.
        return Hull(raw);
    }

    private static int Lowest(IReadOnlyList<Vec2> p)
    {
        int best = 0;
        for (int i = 1; i < p.Count; i++)
            if (p[i].Y < p[best].Y || (p[i].Y == p[best].Y && p[i].X < p[best].X)) best = i;
        return best;
    }

    /// <summary>True iff <paramref name="q"/> is strictly inside a CCW convex polygon (each edge's left side by more than eps).</summary>
    public static bool StrictlyInsideConvex(IReadOnlyList<Vec2> poly, Vec2 q, double eps = 1e-7)
    {
        int n = poly.Count;
        if (n < 3) return false;
        for (int i = 0; i < n; i++)
        {
            Vec2 a = poly[i], e = poly[(i + 1) % n] - a;
            double len = e.Length;
            if (len == 0) continue;
            // Dividing by the edge length makes the cross a distance, so eps is a distance. Points
            // on an edge count as outside.
            if (e.Cross(q - a) / len <= eps) return false;
        }
        return true;
    }

    /// <summary>Min perpendicular distance from <paramref name="q"/> to the CCW polygon's edges (positive inside, negative outside). −∞ when degenerate.</summary>
    public static double InsideMargin(IReadOnlyList<Vec2> poly, Vec2 q)
    {
        // If every edge has zero length, MaxValue is returned.
        double d = double.MaxValue;
        int n = poly.Count;
        if (n < 3) return double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            Vec2 a = poly[i], e = poly[(i + 1) % n] - a;
            double len = e.Length;
            if (len == 0) continue;
            d = Math.Min(d, e.Cross(q - a) / len);
        }
        return d;
    }

    /// <summary>Smallest circle enclosing a closed point set (Welzl, move‑to‑front). Deterministic by an internal seed.</summary>
    public static (Vec2 center, double radius) MinEnclosingCircle(IReadOnlyList<Vec2> points)
    {
        if (points.Count == 0) return (Vec2.Zero, 0);
        var P = points.ToArray();
        // A fixed seed gives the same shuffle, so the same input order always gives the same
        // circle.
        var rng = new Random(12345);
        for (int i = P.Length - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (P[i], P[j]) = (P[j], P[i]);
        }
        Vec2 c = P[0]; double r = 0;
        for (int i2 = 1; i2 < P.Length; i2++)
        {
            // The 1e-9 slack stops boundary points from restarting the search through round-off.
            if ((P[i2] - c).Length <= r + 1e-9) continue;
            // A point outside the current circle must lie on the boundary of the circle covering
            // the first i2 + 1 points.
            c = P[i2]; r = 0;
            for (int j = 0; j < i2; j++)
            {
                if ((P[j] - c).Length <= r + 1e-9) continue;
                // With P[i2] and P[j] both on the boundary, the circle on their diameter is the
                // starting guess.
                c = (P[i2] + P[j]) * 0.5; r = (P[i2] - c).Length;
                for (int k = 0; k < j; k++)
                {
                    if ((P[k] - c).Length <= r + 1e-9) continue;
                    (c, r) = Circumcircle(P[i2], P[j], P[k]);
                }
            }
        }
        return (c, r);
    }

    private static (Vec2 center, double radius) Circumcircle(Vec2 a, Vec2 b, Vec2 c)
    {
        double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        // d is four times the signed triangle area, so this catches only collinear or
        // near-identical points.
        if (Math.Abs(d) < 1e-300) // collinear — fall back to longest‑side circle
        {
            // For collinear points, the circle on the longest side covers the third point.
            var (p, q) = new[] { (a, b), (b, c), (a, c) }.OrderByDescending(t => (t.Item1 - t.Item2).Length).First();
            Vec2 mid = (p + q) * 0.5;
            return (mid, (p - mid).Length);
        }
        double a2 = a.Dot(a), b2 = b.Dot(b), c2 = c.Dot(c);
        var center = new Vec2((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
                              (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
        return (center, (a - center).Length);
    }

    /// <summary>Rotate every point of a polygon by <paramref name="angle"/> radians about the origin (proxy‑frame helper).</summary>
    public static List<Vec2> Rotate(IReadOnlyList<Vec2> poly, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return poly.Select(p => new Vec2(c * p.X - s * p.Y, s * p.X + c * p.Y)).ToList();
    }

    /// <summary>Minkowski dilation by a disk of radius <paramref name="r"/> using a regular <paramref name="segments"/>‑gon:
    /// polygons of three or more points (assumed convex CCW) -> Minkowski sum; fewer points -> hull of every point shifted by the gon.</summary>
    public static List<Vec2> OffsetConvex(IReadOnlyList<Vec2> poly, double r, int segments = 16)
    {
        if (r <= 0) return poly.ToList();
        // Circumradius r/cos(pi/n) makes the gon enclose the disk of radius r.
        double R = r / Math.Cos(Math.PI / segments);
        var circle = new List<Vec2>(segments);
        for (int i = 0; i < segments; i++)
        {
            // The half-step places vertices at 45°, 135°, … for 4 segments. The gon is built CCW,
            // as MinkowskiSum needs.
            double a = 2 * Math.PI * (i + 0.5) / segments;
            circle.Add(new Vec2(R * Math.Cos(a), R * Math.Sin(a)));
        }
        if (poly.Count >= 3)
            return MinkowskiSum(poly, circle);
        // An empty input gives an empty result. One point gives the gon around it, two give a
        // rounded capsule.
        return Hull(poly.SelectMany(p => circle.Select(c => p + c)));
    }
}
