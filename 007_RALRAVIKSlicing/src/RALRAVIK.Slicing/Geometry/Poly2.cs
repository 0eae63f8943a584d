/*
 * Box2 is an axis-aligned bounds value that grows by Include, starting from Empty. Poly2 is a set
 * of stateless helpers over ExPolygon lists: building a rectangle or a disc, measuring area,
 * bounds, centroid and perimeter, testing containment and boundary distance through SegDist,
 * building a convex hull, and copying or transforming vertices. Most helpers treat the contour and
 * each hole as a closed ring by wrapping the last vertex back to the first.
 */
namespace RALRAVIK.Slicing.Geometry;

public readonly record struct Box2(RALRAVIK.Contracts.Vec2 Min, RALRAVIK.Contracts.Vec2 Max) {
    /// <summary>
    /// The min and max corners are inverted, so the first Include sets both corners to that point,
    /// and IsEmpty stays true until then.
    /// </summary>
    public static readonly Box2 Empty = new(new(double.MaxValue, double.MaxValue), new(double.MinValue, double.MinValue));
    public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y;
    public Box2 Include(RALRAVIK.Contracts.Vec2 p) => new(new(System.Math.Min(Min.X, p.X), System.Math.Min(Min.Y, p.Y)), new(System.Math.Max(Max.X, p.X), System.Math.Max(Max.Y, p.Y)));
    public Box2 Expand(double d) => new(new(Min.X - d, Min.Y - d), new(Max.X + d, Max.Y + d));
    public double Width => Max.X - Min.X;
    public double Height => Max.Y - Min.Y;
}

public static class Poly2 {
    /// <summary>
    /// Vertices run min, (maxX,minY), max, (minX,maxY), which is counterclockwise with Y up for a
    /// non-empty box.
    /// </summary>
    public static RALRAVIK.Contracts.ExPolygon Rect(Box2 b) { var e = new RALRAVIK.Contracts.ExPolygon(); e.Contour = new RALRAVIK.Contracts.Polygon2(new[] { b.Min, new RALRAVIK.Contracts.Vec2(b.Max.X, b.Min.Y), b.Max, new RALRAVIK.Contracts.Vec2(b.Min.X, b.Max.Y) }); return e; }

    /// <summary>Regular polygon approximating a disc, sized so the sagitta stays within <paramref name="tol"/> of the true edge.</summary>
    public static RALRAVIK.Contracts.ExPolygon Disc(RALRAVIK.Contracts.Vec2 c, double r, double tol = 1e-3) {
        // An edge of a regular n-gon has sagitta r(1−cos(π/n)); keeping it at most tol gives n ≥
        // π/acos(1−tol/r). For r=10 and tol=1e-3: acos(0.9999)≈0.014142, π/0.014142≈222.1, so
        // n=223. The result is clamped to 24..4096, and tiny discs get 8 sides.
        var n = r <= tol ? 8 : (int)System.Math.Clamp(System.Math.Ceiling(System.Math.PI / System.Math.Acos(System.Math.Max(-1, 1 - tol / r))), 24, 4096);
        var p = new RALRAVIK.Contracts.Polygon2();
        for (var i = 0; i < n; i++) { var a = 2 * System.Math.PI * i / n; p.Points.Add(new RALRAVIK.Contracts.Vec2(c.X + r * System.Math.Cos(a), c.Y + r * System.Math.Sin(a))); }
        return new RALRAVIK.Contracts.ExPolygon { Contour = p };
    }

    public static double Area(System.Collections.Generic.IEnumerable<RALRAVIK.Contracts.ExPolygon> a) => a.Sum(e => e.Area());
    /// <summary>
    /// Only contour vertices are included; empty input returns Box2.Empty.
    /// </summary>
    public static Box2 Bounds(System.Collections.Generic.IEnumerable<RALRAVIK.Contracts.ExPolygon> a) { var b = Box2.Empty; foreach (var e in a) foreach (var p in e.Contour.Points) b = b.Include(p); return b; }

    /// <summary>Area-weighted centroid over contours and holes, using their signed areas.</summary>
    public static RALRAVIK.Contracts.Vec2 Centroid(System.Collections.Generic.IEnumerable<RALRAVIK.Contracts.ExPolygon> a) {
        double sx = 0, sy = 0, sa = 0;
        foreach (var e in a) foreach (var pl in e.Holes.Prepend(e.Contour)) {
            var p = pl.Points;
            for (int i = 0, n = p.Count; i < n; i++) {
                var a0 = p[i]; var a1 = p[(i + 1) % n];
                // Shoelace sums: sa is twice the signed area, so sx/(3·sa) equals
                // Σ(xᵢ+xᵢ₊₁)crossᵢ/(6A). For a counterclockwise unit square, sa=2 and sx=3, giving
                // X=0.5.
                var cr = a0.Cross(a1); sa += cr; sx += (a0.X + a1.X) * cr; sy += (a0.Y + a1.Y) * cr;
            }
        }
        // When the signed areas sum to near zero, the result is the origin rather than a division
        // by zero.
        return System.Math.Abs(sa) < 1e-12 ? RALRAVIK.Contracts.Vec2.Zero : new RALRAVIK.Contracts.Vec2(sx / (3 * sa), sy / (3 * sa));
    }

    /// <summary>Even-odd point-in test over all contours and holes.</summary>
    public static bool Contains(System.Collections.Generic.IEnumerable<RALRAVIK.Contracts.ExPolygon> a, RALRAVIK.Contracts.Vec2 p) {
        var inside = false;
        foreach (var e in a) foreach (var c in e.Holes.Prepend(e.Contour)) {
            var v = c.Points;
            // j trails i, so the pair (v[j], v[i]) also covers the closing edge from the last
            // vertex to the first.
            for (int i = 0, j = v.Count - 1; i < v.Count; j = i++)
                if ((v[i].Y > p.Y) != (v[j].Y > p.Y) && p.X < (v[j].X - v[i].X) * (p.Y - v[i].Y) / (v[j].Y - v[i].Y) + v[i].X) inside = !inside;
        }
        return inside;
    }

    /// <summary>Distance from <paramref name="p"/> to the nearest boundary segment over all contours and holes.</summary>
    public static double BoundaryDistance(System.Collections.Generic.IEnumerable<RALRAVIK.Contracts.ExPolygon> a, RALRAVIK.Contracts.Vec2 p) {
        var best = double.MaxValue;
        foreach (var e in a) foreach (var c in e.Holes.Prepend(e.Contour)) {
            var v = c.Points;
            for (int i = 0, j = v.Count - 1; i < v.Count; j = i++) best = System.Math.Min(best, SegDist(p, v[j], v[i]));
        }
        // Empty input returns double.MaxValue.
        return best;
    }

    public static double SegDist(RALRAVIK.Contracts.Vec2 p, RALRAVIK.Contracts.Vec2 a, RALRAVIK.Contracts.Vec2 b) {
        var e = b - a; var l2 = e.Dot(e);
        // t is the projection clamped to [0,1], so the nearest point stays on the segment; a
        // zero-length segment falls back to a.
        var t = l2 > 0 ? System.Math.Clamp((p - a).Dot(e) / l2, 0, 1) : 0;
        return (p - (a + e * t)).Length;
    }

    /// <summary>Monotone-chain convex hull of all contour vertices (collinear points dropped).</summary>
    public static RALRAVIK.Contracts.ExPolygon ConvexHull(System.Collections.Generic.IEnumerable<RALRAVIK.Contracts.ExPolygon> a) {
        // Sorting by X then Y is the order monotone chain needs; fewer than three distinct points
        // are returned unchanged as a degenerate contour.
        var pts = a.SelectMany(e => e.Contour.Points).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (pts.Count < 3) return new RALRAVIK.Contracts.ExPolygon { Contour = new RALRAVIK.Contracts.Polygon2(pts) };
        var h = new System.Collections.Generic.List<RALRAVIK.Contracts.Vec2>(2 * pts.Count);
        // Pass 0 builds the lower hull left to right and pass 1 the upper hull right to left. t
        // stops pass 1 from popping points kept by pass 0.
        for (int pass = 0; pass < 2; pass++) {
            var t = h.Count;
            foreach (var p in pass == 0 ? pts : ((System.Collections.Generic.IEnumerable<RALRAVIK.Contracts.Vec2>)pts).Reverse()) {
                while (h.Count >= t + 2 && (h[^1] - h[^2]).Cross(p - h[^2]) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(p);
            }
            // Each pass's last point begins the other pass, so dropping it avoids a duplicate
            // vertex.
            h.RemoveAt(h.Count - 1);
        }
        return new RALRAVIK.Contracts.ExPolygon { Contour = new RALRAVIK.Contracts.Polygon2(h) };
    }

    /// <summary>Total boundary length summed over contours and holes.</summary>
    public static double Perimeter(RALRAVIK.Contracts.ExPolygon e) => e.Holes.Prepend(e.Contour).Sum(Length);

    /// <summary>Closed-contour perimeter of one polygon.</summary>
    public static double Length(RALRAVIK.Contracts.Polygon2 p) => p.Points.Select((v, i) => (p.Points[(i + 1) % p.Points.Count] - v).Length).Sum();

    /// <summary>Deep copy so rigid transforms never alias source geometry.</summary>
    public static RALRAVIK.Contracts.ExPolygon Clone(RALRAVIK.Contracts.ExPolygon e) {
        var c = new RALRAVIK.Contracts.ExPolygon { Contour = new RALRAVIK.Contracts.Polygon2(e.Contour.Points) };
        foreach (var h in e.Holes) c.Holes.Add(new RALRAVIK.Contracts.Polygon2(h.Points));
        return c;
    }

    /// <summary>Apply <paramref name="f"/> to every contour and hole vertex.</summary>
    public static RALRAVIK.Contracts.ExPolygon Map(RALRAVIK.Contracts.ExPolygon e, System.Func<RALRAVIK.Contracts.Vec2, RALRAVIK.Contracts.Vec2> f) {
        // Holes are mapped in their original order, so the contour/hole structure matches the
        // source.
        var c = new RALRAVIK.Contracts.ExPolygon { Contour = new RALRAVIK.Contracts.Polygon2(e.Contour.Points.Select(f)) };
        foreach (var h in e.Holes) c.Holes.Add(new RALRAVIK.Contracts.Polygon2(h.Points.Select(f)));
        return c;
    }
}
