/*
 * Builds a Delaunay triangulation of the point arrays by growing a convex hull. A seed triangle
 * near the bounding-box centre comes first. The other points are inserted in order of distance
 * from its circumcentre, each joined to the hull edges it sees, and edge flips then restore the
 * empty-circle rule. The hull is a doubly linked ring over point indices, with an angular hash for
 * finding an entry, and each hull vertex's outgoing hull half-edge is tracked through every flip.
 */
using System.Collections;

namespace RALRAVIK.Toolpath.Geometry;

/// <summary>Half-edge connectivity of a Delaunay triangulation of points in R², in the delaunator-style half-edge convention (triangle t = halfedges 3t…3t+2).</summary>
internal sealed class Delaunay
{
    /// <summary>
    /// Triangles[e] is the start vertex of half-edge e, and Halfedges[e] is its twin in the
    /// adjacent triangle, or −1 on the hull; slots past 3·TriangleCount are unused.
    /// </summary>
    public int[] Triangles = [], Halfedges = [];
    public int TriangleCount;
    private readonly double[] _x, _y;
    /// <summary>
    /// _hullNext and _hullPrev link hull vertices counterclockwise, and a vertex that drops inside
    /// is self-linked in _hullNext. _hullTri[v] is the hull half-edge starting at v, and _hullHash
    /// maps an angle bucket to a recent hull vertex.
    /// </summary>
    private int[] _hullPrev = [], _hullNext = [], _hullTri = [], _hullHash = [];
    private int _hashSize;
    private double _cx, _cy;
    private readonly Stack<int> _stack = new();
    /// <summary>
    /// Half-edge slots in use, three per triangle.
    /// </summary>
    private int _len;

    public Delaunay(double[] x, double[] y)
    {
        _x = x; _y = y;
        int n = x.Length;
        // With fewer than three points both arrays stay empty and TriangleCount is zero.
        if (n < 3) return;
        // Initial capacity only; AddTriangle enlarges the arrays if more slots are needed.
        int maxT = Math.Max(2 * n - 5, 1);
        Triangles = new int[maxT * 3]; Halfedges = new int[maxT * 3];
        _hullPrev = new int[n]; _hullNext = new int[n]; _hullTri = new int[n];
        // For example, 100 points give 10 angle buckets.
        _hashSize = (int)Math.Ceiling(Math.Sqrt(n));
        _hullHash = new int[_hashSize];
        Array.Fill(_hullHash, -1);
        Build();
        TriangleCount = _len / 3;
    }


    /// <summary>
    /// Example: e = 5 (triangle 1, third slot) gives Next 3, and Prev(3) is 5.
    /// </summary>
    public static int Next(int e) => e % 3 == 2 ? e - 2 : e + 1;            // half-edge indices are flat: triangle t holds 3t…3t+2
    public static int Prev(int e) => e % 3 == 0 ? e + 2 : e - 1;

    private static double Orient(double ax, double ay, double bx, double by, double cx, double cy) =>
        (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

    /// <summary>
    /// dl is twice the signed area, so collinear points give an infinite or huge radius.
    /// </summary>
    private static double CircumRadius2(double ax, double ay, double bx, double by, double cx, double cy)
    {
        double dx = bx - ax, dy = by - ay, ex = cx - ax, ey = cy - ay;
        double bl = dx * dx + dy * dy, cl = ex * ex + ey * ey, dl = dx * ey - dy * ex;
        double dd = 0.5 / dl;
        double x = (ey * bl - dy * cl) * dd, y = (dx * cl - ex * bl) * dd;
        return x * x + y * y;
    }

    private static (double X, double Y) Circumcenter(double ax, double ay, double bx, double by, double cx, double cy)
    {
        double dx = bx - ax, dy = by - ay, ex = cx - ax, ey = cy - ay;
        double bl = dx * dx + dy * dy, cl = ex * ex + ey * ey, dl = dx * ey - dy * ex;
        double dd = 0.5 / dl;
        return (ax + (ey * bl - dy * cl) * dd, ay + (dx * cl - ex * bl) * dd);
    }

    /// <summary>Incircle test: point d is strictly inside the circle through a,b,c (counterclockwise), beyond a relative tolerance.</summary>
    private bool InCircle(int a, int b, int c, int d)
    {
        double ax = _x[a] - _x[d], ay = _y[a] - _y[d];
        double bx = _x[b] - _x[d], by = _y[b] - _y[d];
        double cx = _x[c] - _x[d], cy = _y[c] - _y[d];
        double al = ax * ax + ay * ay, bl = bx * bx + by * by, cl = cx * cx + cy * cy;
        double det = ax * (by * cl - bl * cy) - ay * (bx * cl - bl * cx) + al * (bx * cy - by * cx);
        // Scaling the tolerance by the coordinates' size makes near-cocircular quadruples count as
        // legal, so they are not flipped back and forth.
        double mag = (Math.Abs(al) + Math.Abs(bl) + Math.Abs(cl)) *
                     (Math.Abs(ax) + Math.Abs(ay) + Math.Abs(bx) + Math.Abs(by) + Math.Abs(cx) + Math.Abs(cy));
        return det > 1e-13 * mag;
    }

    /// <summary>
    /// Returns a pseudo-angle around the seed circumcentre in [0,1), rising with the true angle:
    /// left 0, down 0.25, right 0.5, up 0.75. With 4 buckets, up falls in bucket 3. The 1e-300
    /// avoids dividing by zero at the centre.
    /// </summary>
    private int HashKey(double x, double y)
    {
        double dx = x - _cx, dy = y - _cy;
        double p = dx / (Math.Abs(dx) + Math.Abs(dy) + 1e-300);
        double angle = (dy > 0 ? 3 - p : 1 + p) / 4;
        return (int)Math.Floor(angle * _hashSize) % _hashSize;
    }

    private void Build()
    {
        int n = _x.Length;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            minX = Math.Min(minX, _x[i]); minY = Math.Min(minY, _y[i]);
            maxX = Math.Max(maxX, _x[i]); maxY = Math.Max(maxY, _y[i]);
        }
        double cX = (minX + maxX) / 2, cY = (minY + maxY) / 2;
        // Seed: i0 is the point nearest the box centre, i1 its nearest point at nonzero distance,
        // and i2 the point giving the smallest circumcircle with them.
        int i0 = 0, i1 = -1, i2 = -1;
        double best = double.MaxValue;
        for (int i = 0; i < n; i++) { double d2 = Sq(_x[i] - cX) + Sq(_y[i] - cY); if (d2 < best) { best = d2; i0 = i; } }
        best = double.MaxValue;
        for (int i = 0; i < n; i++) { if (i == i0) continue; double d2 = Sq(_x[i] - _x[i0]) + Sq(_y[i] - _y[i0]); if (d2 < best && d2 > 0) { best = d2; i1 = i; } }
        // If every point coincides with i0, or every point is collinear with i0 and i1, no
        // triangle is built.
        if (i1 < 0) return;
        best = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            if (i == i0 || i == i1) continue;
            if (Math.Abs(Orient(_x[i0], _y[i0], _x[i1], _y[i1], _x[i], _y[i])) < 1e-18) continue;
            double r2 = CircumRadius2(_x[i0], _y[i0], _x[i1], _y[i1], _x[i], _y[i]);
            if (r2 < best) { best = r2; i2 = i; }
        }
        if (i2 < 0 || double.IsInfinity(best)) return;
        // The swap makes the seed counterclockwise, which the visibility tests rely on: a point
        // sees edge e→q when Orient is negative.
        if (Orient(_x[i0], _y[i0], _x[i1], _y[i1], _x[i2], _y[i2]) < 0) (i1, i2) = (i2, i1);
        (_cx, _cy) = Circumcenter(_x[i0], _y[i0], _x[i1], _y[i1], _x[i2], _y[i2]);

        var dists = new double[n];
        var ids = new int[n];
        for (int i = 0; i < n; i++) { ids[i] = i; dists[i] = Sq(_x[i] - _cx) + Sq(_y[i] - _cy); }
        // Inserting points outward from the seed means each new point tends to lie outside the
        // current hull.
        Array.Sort(dists, ids);

        // The seed triangle forms the first hull ring, and its half-edges 0, 1 and 2 start at i0,
        // i1 and i2.
        _hullNext[i0] = _hullPrev[i2] = i1;
        _hullNext[i1] = _hullPrev[i0] = i2;
        _hullNext[i2] = _hullPrev[i1] = i0;
        _hullTri[i0] = 0; _hullTri[i1] = 1; _hullTri[i2] = 2;

        _hullHash[HashKey(_x[i0], _y[i0])] = i0;
        _hullHash[HashKey(_x[i1], _y[i1])] = i1;
        _hullHash[HashKey(_x[i2], _y[i2])] = i2;

        AddTriangle(i0, i1, i2, -1, -1, -1);
        var added = new bool[n];
        added[i0] = added[i1] = added[i2] = true;
        double px = double.NaN, py = double.NaN;
        var hull = new List<int>();

        for (int k = 0; k < n; k++)
        {
            int ii = ids[k];
            double x = _x[ii], y = _y[ii];
            if (added[ii]) continue;
            // A point within 1e-12 of the previous sorted point is skipped as a duplicate and
            // never triangulated.
            if (Math.Abs(x - px) <= 1e-12 && Math.Abs(y - py) <= 1e-12) continue;
            px = x; py = y;

            // Find a starting hull entry through the angular hash, then a hull edge that sees the point.
            int start = -1;
            int key = HashKey(x, y);
            for (int j = 0; j < _hashSize; j++)
            {
                start = _hullHash[(key + j) % _hashSize];
                // A self-linked vertex is no longer on the hull, so probing moves on to the next
                // bucket.
                if (start != -1 && start != _hullNext[start]) break;
            }
            if (start == -1) continue;
            // Stepping back one vertex means the edge ending at the hashed vertex is also tested.
            start = _hullPrev[start];
            int e = start;
            bool found = false;
            for (int s = 0; s < n + 2; s++) { int q = _hullNext[e]; if (Orient(_x[e], _y[e], _x[q], _y[q], x, y) < 0) { found = true; break; } e = q; if (e == start) break; }
            if (!found) continue; // no hull edge sees the point

            // Walk back, then collect the chain of visible hull edges forward.
            added[ii] = true;
            // A hit on the very first edge may have visible edges before it, so walk back to the
            // start of that visible run.
            if (e == start)
                for (int s = 0; s < n; s++) { int pr = _hullPrev[e]; if (pr == e) break; if (!(Orient(_x[pr], _y[pr], _x[e], _y[e], x, y) < 0)) break; e = pr; if (e == start) break; }
            hull.Clear();
            hull.Add(e);
            int k0 = e;
            for (int s = 0; s < n; s++) { int q = _hullNext[k0]; if (!(Orient(_x[k0], _y[k0], _x[q], _y[q], x, y) < 0)) break; hull.Add(q); k0 = q; if (q == e) break; }
            if (hull.Count < 2) { added[ii] = false; continue; }

            int t = -1, pt = -1;
            var hulled = new int[hull.Count - 1];
            for (int j = 0; j + 1 < hull.Count; j++)
            {
                int t0 = hull[j], t1 = hull[j + 1];
                // Half-edge t0→ii twins the previous fan triangle's ii→t1 (pt+1), ii→t1 stays open
                // for the next triangle, and t1→t0 twins the old hull half-edge _hullTri[t0].
                int nt = AddTriangle(t0, ii, t1, pt >= 0 ? pt + 1 : -1, -1, _hullTri[t0]);
                if (t < 0) t = nt;
                hulled[j] = nt; pt = nt;
            }
            int eb = hull[0], et = hull[hull.Count - 1];
            // Chain vertices between eb and et leave the hull and are self-linked. eb→ii→et
            // replaces the chain, with hull half-edges in the first triangle's slot 0 and the last
            // triangle's slot 1.
            for (int j = 1; j + 1 < hull.Count; j++) _hullNext[hull[j]] = hull[j];
            _hullNext[eb] = ii; _hullPrev[ii] = eb;
            _hullNext[ii] = et; _hullPrev[et] = ii;
            _hullTri[eb] = t; _hullTri[ii] = pt + 1;

            // Slot 2 of each fan triangle is a former hull edge, now interior, so only it is
            // flip-checked.
            foreach (int hh in hulled) Legalize(hh + 2);
            _hullHash[HashKey(x, y)] = ii;
            _hullHash[HashKey(_x[eb], _y[eb])] = eb;
        }
    }

    private static double Sq(double v) => v * v;

    /// <summary>Triangle (i0,i1,i2) with its three edges linked (a,b,c = the opposite half-edge in the neighbouring triangle, or −1).</summary>
    private int AddTriangle(int i0, int i1, int i2, int a, int b, int c)
    {
        int t = _len;
        if (t + 3 > Triangles.Length) { Array.Resize(ref Triangles, Triangles.Length * 2 + 6); Array.Resize(ref Halfedges, Halfedges.Length * 2 + 6); }
        Triangles[t] = i0; Triangles[t + 1] = i1; Triangles[t + 2] = i2;
        Link(t, a); Link(t + 1, b); Link(t + 2, c);
        _len += 3;
        return t;
    }

    private void Link(int a, int b) { Halfedges[a] = b; if (b != -1) Halfedges[b] = a; }

    private void Legalize(int start)
    {
        _stack.Clear();
        _stack.Push(start);
        int iters = 0;
        while (_stack.Count > 0 && iters++ < 100000)
        {
            int a = _stack.Pop();
            int b = Halfedges[a];
            if (b < 0) continue;
            int a0 = a - a % 3, b0 = b - b % 3;
            int a1 = Next(a), a2 = Prev(a), b1 = Next(b), b2 = Prev(b);
            // Edge a runs p0→pr, pl is the apex of a's triangle, and p1 is the apex across the
            // edge. If p1 lies inside circle (p0, pr, pl), the diagonal p0–pr becomes p1–pl.
            int p0 = Triangles[a], pr = Triangles[a1], pl = Triangles[a2], p1 = Triangles[b2];
            if (InCircle(p0, pr, pl, p1))
            {
                int hbl = Halfedges[b1], har = Halfedges[a2], hal = Halfedges[a1], hbr = Halfedges[b2];
                Triangles[a0] = p0; Triangles[a0 + 1] = p1; Triangles[a0 + 2] = pl;
                Triangles[b0] = p1; Triangles[b0 + 1] = pr; Triangles[b0 + 2] = pl;
                Link(a0, hbl); Link(a0 + 2, har); Link(b0, hbr); Link(b0 + 1, hal); Link(a0 + 1, b0 + 2);
                // Flips move hull half-edges to new slots, so _hullTri is refreshed for every
                // outer edge without a twin.
                FixHull(a0); FixHull(a0 + 2); FixHull(b0); FixHull(b0 + 1);
                // The two edges opposite pl, taken over from b's triangle, may now be illegal.
                _stack.Push(a0); _stack.Push(b0);
            }
        }
    }

    private void FixHull(int h) { if (Halfedges[h] == -1) _hullTri[Triangles[h]] = h; }

    /// <summary>Circumcircle of triangle t (centre and squared radius).</summary>
    public (double X, double Y, double R2) Circle(int t)
    {
        int p0 = Triangles[3 * t], p1 = Triangles[3 * t + 1], p2 = Triangles[3 * t + 2];
        var (cx, cy) = Circumcenter(_x[p0], _y[p0], _x[p1], _y[p1], _x[p2], _y[p2]);
        return (cx, cy, Sq(cx - _x[p0]) + Sq(cy - _y[p0]));
    }
}
