/*
 * Builds a bounding-box tree over a triangle mesh and answers nearest-hit ray queries against it.
 * The constructor computes triangle centroids, then Build recursively sorts triangle indices by
 * centroid along the widest axis and halves them at the median, storing nodes in parallel arrays
 * with the root at node 0. Corner positions are then copied in sorted order so each leaf reads a
 * contiguous range. Cast walks the tree nearest-box-first, pruning boxes by slab tests against the
 * closest hit so far.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>Median-split bounding-volume hierarchy for exact ray casts.</summary>
public sealed class MeshBvh
{
    /// <summary>
    /// Corner positions indexed by sorted position, not original triangle index; _tri maps a
    /// position back to the triangle.
    /// </summary>
    private readonly Vec3[] _a, _b, _c;
    private readonly int[] _tri;
    /// <summary>
    /// Count of allocated nodes, which is also the id the next node gets.
    /// </summary>
    private int _n;
    /// <summary>
    /// Per-node box, children, and leaf range; a node whose _count is 0 is interior, and leaves
    /// keep -1 children.
    /// </summary>
    private Vec3[] _min = Array.Empty<Vec3>(), _max = Array.Empty<Vec3>();
    private int[] _left = Array.Empty<int>(), _right = Array.Empty<int>();
    private int[] _start = Array.Empty<int>(), _count = Array.Empty<int>();

    public MeshBvh(TriangleMesh m)
    {
        int n = m.Triangles.Count;
        _tri = Enumerable.Range(0, n).ToArray();
        var cen = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            var (a, b, c) = m.Triangles[i];
            cen[i] = (m.Vertices[a] + m.Vertices[b] + m.Vertices[c]) / 3.0;
        }
        // Only a starting size, at least 8; NewNode doubles the arrays whenever they fill.
        int cap = Math.Max(1, 2 * n / 2 + 8);
        _min = new Vec3[cap]; _max = new Vec3[cap];
        _left = new int[cap]; _right = new int[cap]; _start = new int[cap]; _count = new int[cap];
        // Scratch sort keys shared by every recursion level; each call writes only its own range.
        var keys = new double[n];
        // An empty mesh builds no nodes, so _n stays 0 and Cast reports no hit.
        if (n > 0) Build(m, cen, keys, 0, n);
        // Must run after Build, because Build reorders _tri.
        _a = new Vec3[n]; _b = new Vec3[n]; _c = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            var (a, b, c) = m.Triangles[_tri[i]];
            _a[i] = m.Vertices[a]; _b[i] = m.Vertices[b]; _c[i] = m.Vertices[c];
        }
    }

    private int NewNode()
    {
        if (_n == _min.Length)
        {
            int g = _n * 2;
            Array.Resize(ref _min, g); Array.Resize(ref _max, g);
            Array.Resize(ref _left, g); Array.Resize(ref _right, g);
            Array.Resize(ref _start, g); Array.Resize(ref _count, g);
        }
        return _n++;
    }

    /// <summary>
    /// Returns the new node id; vertex bounds give the box used for ray tests, and centroid bounds
    /// pick the split axis.
    /// </summary>
    private int Build(TriangleMesh m, Vec3[] cen, double[] keys, int start, int count)
    {
        double ax = double.MaxValue, ay = double.MaxValue, az = double.MaxValue;
        double bx = double.MinValue, by = double.MinValue, bz = double.MinValue;
        double cx = double.MaxValue, cy = double.MaxValue, cz = double.MaxValue;
        double dx = double.MinValue, dy = double.MinValue, dz = double.MinValue;
        for (int i = start; i < start + count; i++)
        {
            int t = _tri[i];
            var (v0, v1, v2) = m.Triangles[t];
            foreach (int k in new[] { v0, v1, v2 })
            {
                var v = m.Vertices[k];
                ax = Math.Min(ax, v.X); ay = Math.Min(ay, v.Y); az = Math.Min(az, v.Z);
                bx = Math.Max(bx, v.X); by = Math.Max(by, v.Y); bz = Math.Max(bz, v.Z);
            }
            var ce = cen[t];
            cx = Math.Min(cx, ce.X); cy = Math.Min(cy, ce.Y); cz = Math.Min(cz, ce.Z);
            dx = Math.Max(dx, ce.X); dy = Math.Max(dy, ce.Y); dz = Math.Max(dz, ce.Z);
        }
        int n = NewNode();
        _min[n] = new Vec3(ax, ay, az); _max[n] = new Vec3(bx, by, bz);
        _start[n] = start; _count[n] = count;
        _left[n] = _right[n] = -1;
        if (count <= 4) return n;

        double ex = dx - cx, ey = dy - cy, ez = dz - cz;
        // Splits along the axis with the largest centroid spread; ties prefer X, then Y.
        int axis = ex >= ey && ex >= ez ? 0 : ey >= ez ? 1 : 2;
        for (int i = start; i < start + count; i++)
        {
            var ce = cen[_tri[i]];
            keys[i] = axis == 0 ? ce.X : axis == 1 ? ce.Y : ce.Z;
        }
        // Sorts the keys and applies the same reordering to _tri over this range.
        Array.Sort(keys, _tri, start, count);
        // For example, 9 triangles give a leaf of 4 and a node of 5, which splits again into 2 and
        // 3.
        int mid = count / 2;
        int l = Build(m, cen, keys, start, mid);
        int r = Build(m, cen, keys, start + mid, count - mid);
        _left[n] = l; _right[n] = r; _count[n] = 0;
        return n;
    }

    /// <summary>Nearest hit. Returns (triangle index, t) or (-1, +inf).</summary>
    public (int Tri, double T) Cast(Vec3 o, Vec3 d, double maxT, int skip = -1)
    {
        // Starting best at maxT means hits farther than maxT are never accepted.
        int hit = -1; double best = maxT;
        if (_n == 0) return (-1, double.PositiveInfinity);
        double ix = 1.0 / NonZero(d.X), iy = 1.0 / NonZero(d.Y), iz = 1.0 / NonZero(d.Z);
        Span<int> stack = stackalloc int[128];
        int sp = 0;
        stack[sp++] = 0;
        while (sp > 0)
        {
            int n = stack[--sp];
            // Rechecks the box against the current best, which may have shrunk since this node was
            // pushed.
            if (Enter(n, o, ix, iy, iz, best) == double.PositiveInfinity) continue;
            if (_count[n] > 0)
            {
                for (int i = _start[n]; i < _start[n] + _count[n]; i++)
                {
                    int tri = _tri[i];
                    // skip is an original triangle index, letting a ray ignore the surface it
                    // starts on.
                    if (tri == skip) continue;
                    double t = RayTriangle(o, d, _a[i], _b[i], _c[i]);
                    // The lower bound rejects hits at or behind the origin; strict less-than keeps
                    // the first triangle found at equal distance.
                    if (t > 1e-9 && t < best) { best = t; hit = tri; }
                }
                continue;
            }
            if (sp + 2 > stack.Length) continue;
            int l = _left[n], r = _right[n];
            double tl = Enter(l, o, ix, iy, iz, best);
            double tr = Enter(r, o, ix, iy, iz, best);
            // The nearer child is pushed last so it is popped first, and its hits tighten best
            // before the farther child is tested.
            if (tl <= tr) { if (tr < double.PositiveInfinity) stack[sp++] = r; if (tl < double.PositiveInfinity) stack[sp++] = l; }
            else { if (tl < double.PositiveInfinity) stack[sp++] = l; if (tr < double.PositiveInfinity) stack[sp++] = r; }
        }
        // T is measured in multiples of d, so it equals distance only when d has unit length.
        return hit >= 0 ? (hit, best) : (-1, double.PositiveInfinity);
    }

    /// <summary>
    /// Tiny negative components become positive 1e-300, giving huge but finite reciprocals.
    /// </summary>
    private static double NonZero(double x) => Math.Abs(x) < 1e-300 ? 1e-300 : x;

    /// <summary>
    /// Slab test that returns the entry distance clamped to 0, or +infinity when the ray misses the
    /// box or enters beyond maxT.
    /// </summary>
    private double Enter(int n, Vec3 o, double ix, double iy, double iz, double maxT)
    {
        var mn = _min[n]; var mx = _max[n];
        double tx1 = (mn.X - o.X) * ix, tx2 = (mx.X - o.X) * ix;
        double tmin = Math.Min(tx1, tx2), tmax = Math.Max(tx1, tx2);
        double ty1 = (mn.Y - o.Y) * iy, ty2 = (mx.Y - o.Y) * iy;
        tmin = Math.Max(tmin, Math.Min(ty1, ty2)); tmax = Math.Min(tmax, Math.Max(ty1, ty2));
        double tz1 = (mn.Z - o.Z) * iz, tz2 = (mx.Z - o.Z) * iz;
        tmin = Math.Max(tmin, Math.Min(tz1, tz2)); tmax = Math.Min(tmax, Math.Max(tz1, tz2));
        // Written with negations so any comparison involving NaN also counts as a miss.
        if (!(tmax >= Math.Max(tmin, 0.0) - 1e-9) || !(tmin <= maxT)) return double.PositiveInfinity;
        return Math.Max(tmin, 0.0);
    }

    /// <summary>Moller-Trumbore (back-face inclusive).</summary>
    public static double RayTriangle(Vec3 o, Vec3 d, Vec3 a, Vec3 b, Vec3 c)
    {
        var e1 = b - a; var e2 = c - a;
        var p = d.Cross(e2);
        double det = e1.Dot(p);
        // A near-zero determinant means the ray is parallel to the triangle's plane.
        if (Math.Abs(det) < 1e-14) return -1;
        double inv = 1.0 / det;
        var tv = o - a;
        // The small tolerances let rays that hit exactly on a shared edge count as hits.
        double u = tv.Dot(p) * inv; if (u < -1e-9 || u > 1 + 1e-9) return -1;
        var q = tv.Cross(e1);
        double v = d.Dot(q) * inv; if (v < -1e-9 || u + v > 1 + 1e-9) return -1;
        // Can be negative for triangles behind the origin; Cast filters those out.
        return e2.Dot(q) * inv;
    }
}
