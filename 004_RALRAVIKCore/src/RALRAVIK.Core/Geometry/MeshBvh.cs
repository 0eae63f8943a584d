/*
 * Builds a bounding-volume hierarchy over a triangle mesh once, in the constructor, and answers
 * geometric queries against it: nearest and all ray hits, occlusion, point-in-solid parity,
 * closest point and signed distance, box and plane overlap, and triangle pairs shared with a
 * second hierarchy. The constructor reorders triangle indices into _order so every leaf owns a
 * contiguous slice. It copies the vertices into _v in that same permuted order, so queries read
 * coordinates by slot t and map back to the mesh's own triangle index through _order[t]. Nodes
 * live in one array with the root at index 0 and an internal node's two children side by side.
 * Every query walks the tree with an explicit stack sized from the depth recorded at build time,
 * and no query writes to the arrays built here.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Static SAH-binned BVH over one <see cref="TriangleMesh"/>.  Queries are iterative (no recursion,
/// no allocation beyond the returned lists).  Children are stored explicitly: an internal node's
/// <c>Start</c> is the index of its left child and the right child follows it at <c>Start + 1</c>.
/// Leaves hold [start,count) into the triangle permutation array.
/// </summary>
/// <remarks>
/// <para>
/// Raycast / AnyHit / query box / query plane / triangle-triangle / signed distance live here.
/// </para>
///
/// <para>
/// <b>UP-coordinate convention:</b> inside-test rays pick directions that are NOT axis-aligned,
/// and the answer is the majority parity of three rays, so the question is frame-safe if the mesh
/// is rotated by the caller's UP convention.
/// </para>
/// </remarks>
public sealed class MeshBvh
{
    /// <summary>
    /// One tree node. Start means different things for leaves and internal nodes, so any reader
    /// must test Count &gt; 0 first to tell which kind it holds.
    /// </summary>
    private struct Node
    {
        // AABB of the subtree.
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        // Leaf: Start = first index in _order, Count > 0.  Internal: Left child index; Right = Left+1; Count = 0.
        public int           Start;
        public int           Count;
    }

    /// <summary>
    /// All nodes in build order. Index 0 is the root, and children are appended in pairs when their
    /// parent splits, which is what keeps the right child at Start + 1.
    /// </summary>
    private readonly Node[]   _nodes;
    /// <summary>
    /// Permutation of triangle indices: slot t in a leaf range maps to mesh triangle _order[t]. Its
    /// length is the triangle count, and every query uses it as the empty-mesh test.
    /// </summary>
    private readonly int[]    _order;
    /// <summary>
    /// Nine doubles per triangle (three vertices, xyz each), stored in _order's permuted order so a
    /// leaf range [Start, Start+Count) indexes it directly at 9*t.
    /// </summary>
    private readonly double[] _v;
    /// <summary>
    /// Deepest level reached during the build. It sizes every query's stackalloc buffer through
    /// StackSize and stays 0 for an empty mesh.
    /// </summary>
    private readonly int      _depth;

    public TriangleMesh Mesh { get; }
    public int           TriangleCount => _order.Length;
    public int           NodeCount     => _nodes.Length;
    public int           Depth         => _depth;            // deepest node level, root = 1
    /// <summary>
    /// Returns the root box. For an empty mesh the root holds an inverted placeholder box, so the
    /// guard returns BBox3.Empty instead.
    /// </summary>
    public BBox3         Bounds        => _nodes.Length == 0 || _order.Length == 0
                                            ? BBox3.Empty
                                            : new BBox3(new Vec3(_nodes[0].MinX, _nodes[0].MinY, _nodes[0].MinZ),
                                                        new Vec3(_nodes[0].MaxX, _nodes[0].MaxY, _nodes[0].MaxZ));

    /// <summary>Build the BVH.  <paramref name="maxLeafSize"/> triangles per leaf max.  Non-finite
    /// triangles get a degenerate AABB at the origin so they never crash the build.</summary>
    public MeshBvh(TriangleMesh mesh, int maxLeafSize = 4)
    {
        Mesh            = mesh;
        int n           = mesh.Triangles.Count;
        var V           = mesh.Vertices;

        // SoA triangle AABBs + centroids — allocate once, write in the pass-1 loop below.
        var mn   = new double[n * 3];
        var mx   = new double[n * 3];
        var ctr  = new double[n * 3];
        _order   = new int[n];

        // Capacity is only an estimate of about two nodes per full leaf, and the list grows as
        // needed; e.g. 1000 triangles with leaf size 4 reserve 500 entries.
        var nodes  = new List<Node>(Math.Max(1, 2 * n / Math.Max(1, maxLeafSize)));
        nodes.Add(default);     // root placeholder, filled below
        _depth     = 0;
        int deepest = 0;         // deepest level reached so far

        if (n > 0)
        {
            // SAH binned split: at each node, 12 uniform bins along each axis with centroid spread.
            // Evaluate all 11 candidate splits from forward and backward cumulative areas (HalfArea)
            // and pick the min-cost partition.

            const int bins = 12;
            // Bin scratch arrays are allocated once and reused for every node and axis: per-bin
            // triangle count, plus per-bin AABB min and max at three doubles per bin.
            var bc       = new int[bins];
            var bmn      = new double[bins * 3];
            var bmx      = new double[bins * 3];
            var cumRArea = new double[bins];          // cumRArea[k] = HalfArea of bins [k .. bins-1] merged
            for (int i = 0; i < n; i++)
            {
                var (a, b, c) = mesh.Triangles[i];
                var pa = V[a]; var pb = V[b]; var pc = V[c];
                // Non-finite triangles (corrupted inputs) must never NaN the AABB / centroid SoA —
                // NaN propagates through Math.Min/Max and the split becomes nondeterministic.
                if (!MeshMath.IsFinite(pa) || !MeshMath.IsFinite(pb) || !MeshMath.IsFinite(pc))
                { _order[i] = i; continue; }        // mn/mx stay 0 (degenerate triangle at the origin)
                mn[3 * i]     = Math.Min(pa.X, Math.Min(pb.X, pc.X));
                mx[3 * i]     = Math.Max(pa.X, Math.Max(pb.X, pc.X));
                mn[3 * i + 1] = Math.Min(pa.Y, Math.Min(pb.Y, pc.Y));
                mx[3 * i + 1] = Math.Max(pa.Y, Math.Max(pb.Y, pc.Y));
                mn[3 * i + 2] = Math.Min(pa.Z, Math.Min(pb.Z, pc.Z));
                mx[3 * i + 2] = Math.Max(pa.Z, Math.Max(pb.Z, pc.Z));
                // The centroid used for binning is the AABB center, not the vertex average; e.g.
                // vertex x values 0, 1 and 5 give 2.5 rather than 2.
                for (int d = 0; d < 3; d++) ctr[3 * i + d] = 0.5 * (mn[3 * i + d] + mx[3 * i + d]);
                _order[i] = i;
            }

            // Work stack of (slot, range start, range count, level). Each popped entry fills the
            // node slot its parent reserved, and its level feeds the Depth statistic.
            var stk = new Stack<(int node, int start, int count, int level)>();
            stk.Push((0, 0, n, 1));

            while (stk.Count > 0)
            {
                var (nodeIdx, s, c, level) = stk.Pop();
                deepest = Math.Max(deepest, level);

                // Union AABB + centroid AABB over this contiguous _order range.
                double bxmn = double.MaxValue, bymn = double.MaxValue, bzmn = double.MaxValue;
                double bxmx = double.MinValue, bymx = double.MinValue, bzmx = double.MinValue;
                double cxmn = double.MaxValue, cymn = double.MaxValue, czmn = double.MaxValue;
                double cxmx = double.MinValue, cymx = double.MinValue, czmx = double.MinValue;
                // One pass gathers two sets of bounds: the union of the triangle AABBs, which
                // becomes the node box, and the bounds of the centroids, which set the binning
                // range.
                for (int k = s; k < s + c; k++)
                {
                    int id = _order[k];
                    if (mn[3 * id]     < bxmn) bxmn = mn[3 * id];
                    if (mn[3 * id + 1] < bymn) bymn = mn[3 * id + 1];
                    if (mn[3 * id + 2] < bzmn) bzmn = mn[3 * id + 2];
                    if (mx[3 * id]     > bxmx) bxmx = mx[3 * id];
                    if (mx[3 * id + 1] > bymx) bymx = mx[3 * id + 1];
                    if (mx[3 * id + 2] > bzmx) bzmx = mx[3 * id + 2];
                    if (ctr[3 * id]     < cxmn) cxmn = ctr[3 * id];
                    if (ctr[3 * id + 1] < cymn) cymn = ctr[3 * id + 1];
                    if (ctr[3 * id + 2] < czmn) czmn = ctr[3 * id + 2];
                    if (ctr[3 * id]     > cxmx) cxmx = ctr[3 * id];
                    if (ctr[3 * id + 1] > cymx) cymx = ctr[3 * id + 1];
                    if (ctr[3 * id + 2] > czmx) czmx = ctr[3 * id + 2];
                }

                var nd = new Node { MinX = bxmn, MinY = bymn, MinZ = bzmn,
                                    MaxX = bxmx, MaxY = bymx, MaxZ = bzmx,
                                    Start = s, Count = c };

                // Small ranges become leaves whose Start and Count point straight into _order;
                // with the default maxLeafSize of 4, any range of at most 4 triangles stops here.
                if (c <= maxLeafSize) { nodes[nodeIdx] = nd; continue; }

                // SAH binned split over every axis with centroid spread.
                int axis   = -1, bestK = -1;
                double bestCost = double.MaxValue;
                var cmin = new[] { cxmn, cymn, czmn };
                var cmax = new[] { cxmx, cymx, czmx };
                for (int d = 0; d < 3; d++)
                {
                    // An axis on which all centroids coincide cannot be split by binning and is
                    // skipped. If all three axes are skipped, axis stays -1 and the median
                    // fallback below runs.
                    double dim = cmax[d] - cmin[d];
                    if (dim <= 0) continue;
                    // scale maps the centroid range onto [0, bins]; e.g. a spread of 6 gives scale
                    // 2, so a centroid 3.2 above cmin lands in bin 6.
                    double scale = bins / dim;
                    // Counts and bin boxes are reset here because the same arrays serve all three
                    // axes and every node.
                    Array.Clear(bc);
                    for (int k = 0; k < bins; k++) { bmn[3 * k] = bmn[3 * k + 1] = bmn[3 * k + 2] = double.MaxValue;
                                                     bmx[3 * k] = bmx[3 * k + 1] = bmx[3 * k + 2] = double.MinValue; }

                    // Single pass: bin every triangle, widen per-bin AABB.
                    for (int k = s; k < s + c; k++)
                    {
                        int id = _order[k];
                        int bi = Bin(ctr[3 * id + d], cmin[d], scale, bins);
                        bc[bi]++;
                        for (int e = 0; e < 3; e++)
                        {
                            bmn[3 * bi + e] = Math.Min(bmn[3 * bi + e], mn[3 * id + e]);
                            bmx[3 * bi + e] = Math.Max(bmx[3 * bi + e], mx[3 * id + e]);
                        }
                    }

                    // Suffix cumulative area (from right): for boundary k, right-AABB = bins [k+1 .. bins-1].
                    double _r0 = double.MaxValue, _r1 = double.MaxValue, _r2 = double.MaxValue;
                    double _s0 = double.MinValue, _s1 = double.MinValue, _s2 = double.MinValue;
                    // Walks from the last bin down to bin 1, accumulating the union box of the
                    // non-empty bins, so cumRArea[k] holds the half-area of everything in bins k
                    // and above. cumRArea[0] is never written or read.
                    for (int k = bins - 1; k > 0; k--)
                    {
                        if (bc[k] > 0)
                        {
                            if (bmn[3 * k]     < _r0) _r0 = bmn[3 * k];
                            if (bmn[3 * k + 1] < _r1) _r1 = bmn[3 * k + 1];
                            if (bmn[3 * k + 2] < _r2) _r2 = bmn[3 * k + 2];
                            if (bmx[3 * k]     > _s0) _s0 = bmx[3 * k];
                            if (bmx[3 * k + 1] > _s1) _s1 = bmx[3 * k + 1];
                            if (bmx[3 * k + 2] > _s2) _s2 = bmx[3 * k + 2];
                        }
                        // While only empty bins have been seen, the union is still inverted (min
                        // at MaxValue, max at MinValue); that case is detected and stored as area
                        // 0.
                        cumRArea[k] = (_r0 > _s0) ? 0 : HalfArea(_s0 - _r0, _s1 - _r1, _s2 - _r2);
                    }
                    double _u0 = double.MaxValue, _u1 = double.MaxValue, _u2 = double.MaxValue;
                    double _v0 = double.MinValue, _v1 = double.MinValue, _v2 = double.MinValue;
                    int running = 0;
                    // Sweeps the candidate boundaries kk = 0..10, growing the left union over bins
                    // 0..kk. running counts the triangles on the left and rr those on the right.
                    for (int kk = 0; kk < bins - 1; kk++)
                    {
                        if (bc[kk] > 0)
                        {
                            _u0 = Math.Min(_u0, bmn[3 * kk]);     _v0 = Math.Max(_v0, bmx[3 * kk]);
                            _u1 = Math.Min(_u1, bmn[3 * kk + 1]); _v1 = Math.Max(_v1, bmx[3 * kk + 1]);
                            _u2 = Math.Min(_u2, bmn[3 * kk + 2]); _v2 = Math.Max(_v2, bmx[3 * kk + 2]);
                        }
                        running += bc[kk];
                        int rr = c - running;
                        // A boundary with no triangles on one side is not a split and is skipped;
                        // this also keeps an inverted left box from ever reaching HalfArea.
                        if (running == 0 || rr == 0) continue;
                        // Cost is count times half-area on each side; e.g. 4 triangles in a left
                        // box of half-area 2 and 6 in a right box of half-area 3 cost 4*2 + 6*3 =
                        // 26. The lowest cost over all axes and boundaries wins, and because the
                        // comparison is strict, ties keep the earlier axis and boundary.
                        double costK = running * HalfArea(_v0 - _u0, _v1 - _u1, _v2 - _u2)
                                     + rr      * cumRArea[kk + 1];
                        if (costK < bestCost) { bestCost = costK; axis = d; bestK = kk; }
                    }
                }
                // Fallback to median split if no SAH split is possible.
                if (axis < 0) { int h = s + (c >> 1);
                                int lc = nodes.Count, rcp = lc + 1;
                                nodes.Add(default); nodes.Add(default);
                                nodes[nodeIdx] = nd with { Start = lc, Count = 0 };
                                stk.Push((rcp, h, s + c - h, level + 1));
                                stk.Push((lc, s, h - s, level + 1));
                                continue; }

                // Partition in-place: triangles in bins ≤ bestK go left, the rest go right.
                double scaleF = bins / (cmax[axis] - cmin[axis]);
                int lo = s, hi = s + c - 1;
                // Two-pointer partition. A left-side triangle advances lo; a right-side one is
                // swapped with the element at hi and hi shrinks, and the swapped-in element is
                // tested next because lo does not move. The loop ends with lo at the first
                // right-side slot.
                while (lo <= hi)
                {
                    int id = _order[lo];
                    if (Bin(ctr[3 * id + axis], cmin[axis], scaleF, bins) <= bestK) lo++;
                    else { _order[lo] = _order[hi]; _order[hi] = id; hi--; }
                }
                int mid = lo;
                // If every triangle fell on one side, the range is cut at its midpoint so that
                // both children are non-empty and the build still terminates.
                if (mid == s || mid == s + c) mid = s + (c >> 1);   // clamp

                // Two adjacent slots are reserved at the end of the list, which is what makes the
                // right child Start + 1. They are filled when their stack entries are popped.
                int l = nodes.Count, r = l + 1;
                nodes.Add(default); nodes.Add(default);
                nodes[nodeIdx] = nd with { Start = l, Count = 0 };      // mark as internal (Count == 0)
                // Push right before left so the left child is built first.
                stk.Push((r, mid,   s + c - mid, level + 1));
                stk.Push((l, s,     mid - s,     level + 1));
            }
        }
        else
        {
            // Empty mesh.
            nodes[0] = new Node { MinX = 0, MinY = 0, MinZ = 0,
                                   MaxX = -1, MaxY = -1, MaxZ = -1, Start = 0, Count = 0 };
        }

        // Turning the list into an array lets queries take refs to nodes. For an empty mesh the
        // array holds only the inverted placeholder root, and the depth stays 0.
        _nodes = nodes.ToArray();
        _depth = deepest;

        // Permuted SoA vertex cache for the hot raycast loop — no Vec3 allocs per triangle used.
        _v = new double[n * 9];
        // Copies vertex coordinates in permuted order, so slot t of a leaf maps to _v[9t..9t+8]
        // and its original triangle is _order[t].
        for (int t = 0; t < n; t++)
        {
            var (a, b, c) = mesh.Triangles[_order[t]];
            var p0 = V[a]; var p1 = V[b]; var p2 = V[c];
            int o = 9 * t;
            _v[o]     = p0.X; _v[o + 1] = p0.Y; _v[o + 2] = p0.Z;
            _v[o + 3] = p1.X; _v[o + 4] = p1.Y; _v[o + 5] = p1.Z;
            _v[o + 6] = p2.X; _v[o + 7] = p2.Y; _v[o + 8] = p2.Z;
        }
    }

    /// <summary>
    /// Half the surface area of a box with extents dx, dy, dz; the factor 2 is dropped because SAH
    /// costs are only compared with one another. E.g. a 1×2×3 box gives 2 + 6 + 3 = 11.
    /// </summary>
    private static double HalfArea(double dx, double dy, double dz)
        => dx * dy + dy * dz + dz * dx;

    /// <summary>
    /// Maps a centroid to a bin in [0, bins-1]. Values at or beyond the top fall into the last bin,
    /// and values at or below the minimum, or a NaN f, fall into bin 0. E.g. min 0, scale 2 and
    /// centroid 6 give f = 12, which is clamped to 11.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Bin(double c, double min, double scale, int bins)
    {
        double f = (c - min) * scale;
        return f >= bins - 1 ? bins - 1 : f > 0 ? (int)f : 0;
    }

    /// <summary>Traversal stack size, derived from the tree depth so that queries can keep their
    /// stack in a <c>stackalloc</c> buffer.</summary>
    private int StackSize => 2 * _depth + 4;

    // ---------------- raycast / occlusion ----------------

    /// <summary>Slab test with precomputed reciprocal direction (avoids 6 divisions per test).
    /// <paramref name="tEnter"/> receives the entry parameter of the clipped interval.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool RayBox(in Node nd,
                               double ox, double oy, double oz,
                               double ix, double iy, double iz,
                               double tmin, double tmax, out double tEnter)
    {
        // x slab
        double t0 = (nd.MinX - ox) * ix, t1 = (nd.MaxX - ox) * ix;
        // The swap makes t0 the near and t1 the far slab crossing, since a negative direction
        // component's reciprocal reverses their order.
        if (t0 > t1) { var t = t0; t0 = t1; t1 = t; }
        // The interval [tmin, tmax] is narrowed slab by slab, and a miss shows up as tmin passing
        // tmax.
        if (t0 > tmin) tmin = t0; if (t1 < tmax) tmax = t1;
        // y slab
        t0 = (nd.MinY - oy) * iy; t1 = (nd.MaxY - oy) * iy;
        if (t0 > t1) { var t = t0; t0 = t1; t1 = t; }
        if (t0 > tmin) tmin = t0; if (t1 < tmax) tmax = t1;
        // z slab
        t0 = (nd.MinZ - oz) * iz; t1 = (nd.MaxZ - oz) * iz;
        if (t0 > t1) { var t = t0; t0 = t1; t1 = t; }
        if (t0 > tmin) tmin = t0; if (t1 < tmax) tmax = t1;

        // tEnter is the start of the clipped interval and is never below the tmin passed in; a ray
        // starting inside the box reports tmin itself.
        tEnter = tmin;
        return tmin <= tmax;
    }

    /// <summary>
    /// Ray-triangle test on the cached triangle at permuted slot s, using edges u = B - A and v = C
    /// - A. It returns the hit parameter t, or NaN when the ray is parallel to the plane (det 0),
    /// misses the triangle, or hits outside [tmin, tmax]. u and v come back as the barycentric
    /// weights of B and C, and det keeps its sign.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private double RayTri(int s, Vec3 o, Vec3 d, double tmin, double tmax, out double u, out double v, out double det)
    {
        int p = 9 * s;
        double ax = _v[p],                 ay = _v[p + 1],     az = _v[p + 2];
        double ux = _v[p + 3] - ax;       double uy = _v[p + 4] - ay;       double uz = _v[p + 5] - az;
        double vx = _v[p + 6] - ax;       double vy = _v[p + 7] - ay;       double vz = _v[p + 8] - az;
        double dx = d.Y * vz - d.Z * vy,  dy = d.Z * vx - d.X * vz,           dz = d.X * vy - d.Y * vx;
        det = ux * dx + uy * dy + uz * dz;
        u = v = 0;
        if (det == 0) return double.NaN;
        double inv = 1.0 / det;
        double qx = o.X - ax, qy = o.Y - ay, qz = o.Z - az;
        u = (qx * dx + qy * dy + qz * dz) * inv;
        // Written as !(u >= 0) rather than u < 0, so a NaN produced from non-finite input is
        // rejected as well.
        if (!(u >= 0) || !(u <= 1)) return double.NaN;
        double ex = qy * uz - qz * uy,    ey = qz * ux - qx * uz,              ez = qx * uy - qy * ux;
        v = (d.X * ex + d.Y * ey + d.Z * ez) * inv;
        if (!(v >= 0) || !(u + v <= 1)) return double.NaN;
        double t = (vx * ex + vy * ey + vz * ez) * inv;
        if (!(t >= tmin) || !(t <= tmax)) return double.NaN;
        return t;
    }

    /// <summary>
    /// Builds the public hit: slot s is mapped back to the mesh triangle through _order, the point
    /// is o + d*t, and the last argument records whether det was positive.
    /// </summary>
    private RayHit MakeHit(int s, double t, double u, double v, double det, Vec3 o, Vec3 d)
        => new(t, _order[s], o + d * t, u, v, det > 0);

    /// <param name="tMax">In units of <paramref name="dir"/>: pass 1 for segment-occlusion, inf for infinite ray.
    /// The search never visits a node whose entry t exceeds current-best t, so a finite tMax + miss
    /// is strictly cheaper than an infinite ray traversal.</param>
    public RayHit? Raycast(Vec3 origin, Vec3 dir, double tMin = 0, double tMax = double.PositiveInfinity)
    {
        if (_order.Length == 0) return null;
        // Reciprocals for RayBox; under IEEE division a zero direction component gives a signed
        // infinity rather than an exception.
        double ix = 1.0 / dir.X, iy = 1.0 / dir.Y, iz = 1.0 / dir.Z;

        Span<int> stk = stackalloc int[StackSize];
        int top = 0; stk[top++] = 0;
        // best starts at tMax and shrinks with every accepted hit. Because it is passed as
        // RayBox's tmax, nodes lying entirely beyond the current nearest hit are pruned.
        int hitTri = -1; double best = tMax, bu = 0, bv = 0, bdet = 0;

        while (top > 0)
        {
            ref Node nd = ref _nodes[stk[--top]];
            // Boxes are tested again when popped, because best may have shrunk since the parent
            // pushed them.
            if (!RayBox(in nd, origin.X, origin.Y, origin.Z, ix, iy, iz, tMin, best, out _)) continue;

            if (nd.Count > 0)
            {
                int end = nd.Start + nd.Count;
                for (int t = nd.Start; t < end; t++)
                {
                    double tt = RayTri(t, origin, dir, tMin, best, out double u, out double v, out double det);
                    // The hitTri < 0 clause accepts the first hit even when tt equals best, e.g. a
                    // triangle exactly at t = 1 on a segment query; every later hit must be
                    // strictly nearer.
                    if (!double.IsNaN(tt) && (tt < best || hitTri < 0)) { best = tt; hitTri = t; bu = u; bv = v; bdet = det; }
                }
                continue;
            }

            // Children: push far first so the nearer one is visited first.
            int l = nd.Start, r = nd.Start + 1;
            // Both child boxes are tested here to learn their entry t, and a child whose box
            // misses is never pushed.
            bool hl = RayBox(in _nodes[l], origin.X, origin.Y, origin.Z, ix, iy, iz, tMin, best, out double tl);
            bool hr = RayBox(in _nodes[r], origin.X, origin.Y, origin.Z, ix, iy, iz, tMin, best, out double tr);
            if (hl && hr)
            {
                // The nearer child is pushed last so it is popped first, which tightens best
                // before the farther subtree is examined; equal entry values favour the left
                // child.
                if (tl <= tr) { stk[top++] = r; stk[top++] = l; }
                else          { stk[top++] = l; stk[top++] = r; }
            }
            else if (hl) stk[top++] = l;
            else if (hr)  stk[top++] = r;
        }

        if (hitTri < 0) return null;
        return MakeHit(hitTri, best, bu, bv, bdet, origin, dir);
    }

    /// <summary>
    /// Collects every triangle hit with t in [tMin, tMax] and returns them sorted by ascending t.
    /// With no shrinking bound, every box the ray crosses is visited, and equal-t hits such as
    /// those on a shared edge are all kept.
    /// </summary>
    public List<RayHit> RaycastAll(Vec3 origin, Vec3 dir, double tMin = 0, double tMax = double.PositiveInfinity)
    {
        var hits = new List<RayHit>();
        if (_order.Length == 0) return hits;
        double ix = 1.0 / dir.X, iy = 1.0 / dir.Y, iz = 1.0 / dir.Z;

        Span<int> stk = stackalloc int[StackSize];
        int top = 0; stk[top++] = 0;

        while (top > 0)
        {
            ref Node nd = ref _nodes[stk[--top]];
            if (!RayBox(in nd, origin.X, origin.Y, origin.Z, ix, iy, iz, tMin, tMax, out _)) continue;

            if (nd.Count > 0)
            {
                for (int t = nd.Start, end = t + nd.Count; t < end; t++)
                {
                    double tt = RayTri(t, origin, dir, tMin, tMax, out double u, out double v, out double det);
                    if (!double.IsNaN(tt)) hits.Add(MakeHit(t, tt, u, v, det, origin, dir));
                }
                continue;
            }
            // Both children are pushed unconditionally; each is box-tested only when it is popped.
            stk[top++] = nd.Start; stk[top++] = nd.Start + 1;
        }

        hits.Sort((a, b) => a.T.CompareTo(b.T));
        return hits;
    }

    /// <summary>
    /// Occlusion test that returns on the first triangle hit in [tMin, tMax] in whatever order the
    /// traversal reaches it, so it keeps no nearest-hit state.
    /// </summary>
    public bool AnyHit(Vec3 origin, Vec3 dir, double tMin = 0, double tMax = double.PositiveInfinity)
    {
        if (_order.Length == 0) return false;
        double ix = 1.0 / dir.X, iy = 1.0 / dir.Y, iz = 1.0 / dir.Z;

        Span<int> stk = stackalloc int[StackSize];
        int top = 0; stk[top++] = 0;

        while (top > 0)
        {
            ref Node nd = ref _nodes[stk[--top]];
            if (!RayBox(in nd, origin.X, origin.Y, origin.Z, ix, iy, iz, tMin, tMax, out _)) continue;

            if (nd.Count > 0)
            {
                for (int t = nd.Start, end = t + nd.Count; t < end; t++)
                {
                    if (!double.IsNaN(RayTri(t, origin, dir, tMin, tMax, out _, out _, out _))) return true;
                }
                continue;
            }
            stk[top++] = nd.Start; stk[top++] = nd.Start + 1;
        }
        return false;
    }

    // Segment a→b tests (t in [0, 1]).
    public RayHit? SegmentHit(Vec3 a, Vec3 b) => Raycast(a, b - a, 0, 1);
    /// <summary>
    /// Using b - a as the direction with t in [0, 1] makes t = 0 the point a and t = 1 the point b,
    /// so only hits on the segment count, here as in SegmentHit.
    /// </summary>
    public bool SegmentIntersects(Vec3 a, Vec3 b) => AnyHit(a, b - a, 0, 1);

    /// <summary>
    /// Counts the distinct crossings of the whole ray from origin (t from 0 to infinity) by merging
    /// hits whose t values lie within eps of the last counted one.
    /// </summary>
    public int CrossingCount(Vec3 origin, Vec3 dir)
    {
        // Near-coincident crossings (a ray through a shared edge or vertex hits several
        // triangles at the same t) are counted once.
        var hits = RaycastAll(origin, dir);
        if (hits.Count == 0) return 0;
        var bounds = Bounds;
        // eps is 1e-9 of the mesh diagonal (at least 1), divided by the direction length to turn a
        // distance into ray units; e.g. a diagonal of 100 and |dir| of 2 give eps = 5e-8. The
        // 1e-300 floor keeps a zero direction from dividing by zero.
        double eps = 1e-9 * Math.Max(1.0, (bounds.Max - bounds.Min).Length)
                     / Math.Max(1e-300, dir.Length);
        int c     = 1;
        double t  = hits[0].T;
        for (int i = 1; i < hits.Count; i++)
        {
            // The comparison is against the t of the last counted hit, not the previous hit, so a
            // run is merged only while each member stays within eps of the run's first t.
            if (hits[i].T - t <= eps) continue;
            c++; t = hits[i].T;
        }
        return c;
    }

    // Three mutually non-parallel probe directions, slightly perturbed so that none is aligned
    // with a coordinate axis or a diagonal on any UP convention (Z-up, Y-up, exact 30/45/60 etc.).
    private static readonly Vec3[] InsideDirs =
    {
        new Vec3( 0.5773502691896258,  0.5773502691896258,  0.5773502691896258) + new Vec3( 0.0123, -0.0217,  0.0071),
        new Vec3(-0.2672612419124244,  0.8017837257372732, -0.5345224838248488) + new Vec3(-0.0101,  0.0043,  0.0189),
        new Vec3( 0.7071067811865476, -0.4082482904638631, -0.5773502691896258) + new Vec3( 0.0067,  0.0151, -0.0093),
    };

    /// <summary>Closed-region inside test: majority vote of the crossing parity of three rays cast
    /// from <paramref name="p"/>.  Points outside the root bounds are rejected directly.</summary>
    public bool IsInside(Vec3 p)
    {
        if (_order.Length == 0) return false;
        // Fast reject via root bounds.
        var b = Bounds;
        // Points outside the root box cannot be inside the mesh, so they skip the ray casts.
        if (p.X < b.Min.X || p.Y < b.Min.Y || p.Z < b.Min.Z ||
            p.X > b.Max.X || p.Y > b.Max.Y || p.Z > b.Max.Z) return false;

        int inCnt = 0, outCnt = 0;
        // Each ray's crossing parity is one vote, with odd meaning inside. The loop stops as soon
        // as either side has two votes, so it casts two or three rays.
        for (int k = 0; k < 3; k++)
        {
            bool odd = (CrossingCount(p, InsideDirs[k]) & 1) == 1;
            if (odd) inCnt++; else outCnt++;
            if (inCnt  >= 2) return true;
            if (outCnt >= 2) return false;
        }
        return inCnt >= 2;
    }

    // ---------------- closest point & signed distance ----------------

    /// <param name="maxDistance">Search radius; nodes farther than this are skipped, so a finite value
    /// prunes the traversal.</param>
    public SurfacePoint? ClosestPoint(Vec3 p, double maxDistance = double.PositiveInfinity)
    {
        if (_order.Length == 0) return null;

        // Distances are compared squared, so a finite radius is squared up front; e.g. maxDistance
        // 3 starts best at 9.
        double best = maxDistance == double.PositiveInfinity ? double.PositiveInfinity : maxDistance * maxDistance;
        int bestTri = -1; Vec3 bestPt = default;

        Span<int> stk = stackalloc int[StackSize];
        int top = 0; stk[top++] = 0;

        while (top > 0)
        {
            ref Node nd = ref _nodes[stk[--top]];
            // The squared distance from p to a node box is a lower bound for every triangle inside
            // it, so a node that cannot beat best is dropped.
            double nd2 = BoxDist2(in nd, p);
            if (nd2 > best) continue;

            if (nd.Count > 0)
            {
                for (int t = nd.Start, end = t + nd.Count; t < end; t++)
                {
                    int q = 9 * t;
                    var cp = ClosestOnTriangle(p, new Vec3(_v[q],     _v[q + 1], _v[q + 2]),
                                                   new Vec3(_v[q + 3], _v[q + 4], _v[q + 5]),
                                                   new Vec3(_v[q + 6], _v[q + 7], _v[q + 8]));
                    double d2 = (cp - p).Dot(cp - p);
                    // The second clause lets the first triangle found at exactly maxDistance
                    // count; every later triangle must be strictly closer.
                    if (d2 < best || (bestTri < 0 && d2 <= best)) { best = d2; bestTri = t; bestPt = cp; }
                }
            }
            else
            {
                int l = nd.Start, r = nd.Start + 1;
                double dlL = BoxDist2(in _nodes[l], p), dlR = BoxDist2(in _nodes[r], p);
                // Children within reach are pushed far first so the nearer box is searched first
                // and shrinks best sooner; both are tested again when popped.
                if (dlL <= dlR) { if (dlR <= best) stk[top++] = r; if (dlL <= best) stk[top++] = l; }
                else            { if (dlL <= best) stk[top++] = l; if (dlR <= best) stk[top++] = r; }
            }
        }

        if (bestTri < 0) return null;
        // best is squared, so the reported distance is its square root, and the slot is mapped
        // back to a mesh triangle.
        return new SurfacePoint(bestPt, _order[bestTri], Math.Sqrt(best));
    }

    /// <summary>Signed distance: positive outside, negative inside.</summary>
    public double SignedDistance(Vec3 p)
    {
        // The magnitude comes from ClosestPoint and the sign from IsInside's ray-parity vote; an
        // empty mesh yields positive infinity.
        var s = ClosestPoint(p);
        if (s is null) return double.PositiveInfinity;
        return IsInside(p) ? -s.Value.Distance : s.Value.Distance;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double BoxDist2(in Node nd, Vec3 p)
    {
        // Per axis, this is the gap to the nearer face when p lies outside the slab and 0 inside
        // it, so a point inside the box gives 0.
        double dx = p.X < nd.MinX ? nd.MinX - p.X : p.X > nd.MaxX ? p.X - nd.MaxX : 0;
        double dy = p.Y < nd.MinY ? nd.MinY - p.Y : p.Y > nd.MaxY ? p.Y - nd.MaxY : 0;
        double dz = p.Z < nd.MinZ ? nd.MinZ - p.Z : p.Z > nd.MaxZ ? p.Z - nd.MaxZ : 0;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>Region-classification closed-form closest point on a triangle.</summary>
    public static Vec3 ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
    {
        // Tests regions in this order: vertex a, vertex b, edge ab, vertex c, edge ac, edge bc,
        // then the interior, returning at the first region that contains p's projection. d1..d6
        // are dot products of edges ab and ac with p measured from each vertex, and va, vb, vc are
        // proportional to barycentric weights.
        var ab = b - a; var ac = c - a; var ap = p - a;
        double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
        if (d1 <= 0 && d2 <= 0) return a;

        var bp = p - b;
        double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
        if (d3 >= 0 && d4 <= d3) return b;

        // edge ab
        double vc = d1 * d4 - d3 * d2;
        // On edge ab, v = d1/(d1 - d3) is the fraction along ab where p's projection falls.
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); return a + ab * v; }

        var cp = p - c;
        double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
        if (d6 >= 0 && d5 <= d6) return c;

        // edge ac
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); return a + ac * w; }

        // edge bc
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        { double w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); return b + (c - b) * w; }

        // Interior case: vb and vc divided by their sum give the weights of b and c. E.g.
        // a=(0,0,0), b=(1,0,0), c=(0,1,0), p=(0.25,0.25,1) gives va=0.5 and vb=vc=0.25, so the
        // result is (0.25,0.25,0).
        double denom = 1 / (va + vb + vc);
        double v2 = vb * denom, w2 = vc * denom;
        return a + ab * v2 + ac * w2;
    }

    // ---------------- AABB & plane queries ----------------

    /// <summary>Indices of the triangles that overlap <paramref name="box"/> (BVH traversal plus
    /// SAT triangle-box test).</summary>
    public List<int> QueryBox(BBox3 box)
    {
        var hits = new List<int>();
        if (_order.Length == 0 || box.IsEmpty) return hits;
        // The triangle-box test works from the box center and half-size, which are computed once
        // for the whole traversal.
        var c = box.Center; var h = box.Size * 0.5;

        Span<int> stk = stackalloc int[StackSize];
        int top = 0; stk[top++] = 0;

        while (top > 0)
        {
            ref Node nd = ref _nodes[stk[--top]];
            // Plain AABB rejection against the node box; boxes that only touch are kept, because
            // the comparisons are strict.
            if (nd.MinX > box.Max.X || nd.MaxX < box.Min.X ||
                nd.MinY > box.Max.Y || nd.MaxY < box.Min.Y ||
                nd.MinZ > box.Max.Z || nd.MaxZ < box.Min.Z) continue;

            if (nd.Count > 0)
            {
                for (int t = nd.Start, end = t + nd.Count; t < end; t++)
                {
                    int p = 9 * t;
                    var a = new Vec3(_v[p],     _v[p + 1], _v[p + 2]);
                    var b = new Vec3(_v[p + 3], _v[p + 4], _v[p + 5]);
                    var cc = new Vec3(_v[p + 6], _v[p + 7], _v[p + 8]);
                    // Leaf triangles get the exact separating-axis test, and the reported index is
                    // the mesh triangle from _order; results come in traversal order, not sorted.
                    if (TriangleBoxOverlap(c, h, a, b, cc)) hits.Add(_order[t]);
                }
                continue;
            }
            stk[top++] = nd.Start; stk[top++] = nd.Start + 1;
        }
        return hits;
    }

    /// <summary>True if any triangle lies inside <paramref name="box"/> or crosses its boundary.</summary>
    public bool OverlapsBox(BBox3 box)
    {
        // Same traversal as QueryBox, but it returns at the first overlapping triangle; an empty
        // mesh or an empty box never overlaps.
        if (_order.Length == 0 || box.IsEmpty) return false;
        var c = box.Center; var h = box.Size * 0.5;

        Span<int> stk = stackalloc int[StackSize];
        int top = 0; stk[top++] = 0;

        while (top > 0)
        {
            ref Node nd = ref _nodes[stk[--top]];
            if (nd.MinX > box.Max.X || nd.MaxX < box.Min.X ||
                nd.MinY > box.Max.Y || nd.MaxY < box.Min.Y ||
                nd.MinZ > box.Max.Z || nd.MaxZ < box.Min.Z) continue;

            if (nd.Count > 0)
            {
                for (int t = nd.Start, end = t + nd.Count; t < end; t++)
                {
                    int p = 9 * t;
                    var a = new Vec3(_v[p],     _v[p + 1], _v[p + 2]);
                    var b = new Vec3(_v[p + 3], _v[p + 4], _v[p + 5]);
                    var cc = new Vec3(_v[p + 6], _v[p + 7], _v[p + 8]);
                    if (TriangleBoxOverlap(c, h, a, b, cc)) return true;
                }
                continue;
            }
            stk[top++] = nd.Start; stk[top++] = nd.Start + 1;
        }
        return false;
    }

    /// <summary>Indices of the triangles that touch or cross the plane n·x = d.</summary>
    public List<int> QueryPlane(Vec3 n, double d)
    {
        var hits = new List<int>();
        if (_order.Length == 0) return hits;

        Span<int> stk = stackalloc int[StackSize];
        int top = 0; stk[top++] = 0;

        while (top > 0)
        {
            ref Node nd = ref _nodes[stk[--top]];
            double mnx = nd.MinX, mxx = nd.MaxX;
            double mny = nd.MinY, mxy = nd.MaxY;
            double mnz = nd.MinZ, mxz = nd.MaxZ;
            double ncx = 0.5 * (mnx + mxx), ncy = 0.5 * (mny + mxy), ncz = 0.5 * (mnz + mxz);
            // ex is the box's projected half-extent on n and signed is n·center - d, so the box
            // touches or straddles the plane only when |signed| <= ex. E.g. a unit box at the
            // origin with n=(0,0,1) and d=0.4 gives ex=0.5 and signed=-0.4, so it is kept. n need
            // not be unit length, because both sides scale with it.
            double ex = 0.5 * (Math.Abs(n.X) * (mxx - mnx) + Math.Abs(n.Y) * (mxy - mny) + Math.Abs(n.Z) * (mxz - mnz));
            double signed = n.X * ncx + n.Y * ncy + n.Z * ncz - d;
            if (Math.Abs(signed) > ex) continue;

            if (nd.Count > 0)
            {
                for (int t = nd.Start, end = t + nd.Count; t < end; t++)
                {
                    int p = 9 * t;
                    double s0 = n.X * _v[p]     + n.Y * _v[p + 1]     + n.Z * _v[p + 2]     - d;
                    double s1 = n.X * _v[p + 3] + n.Y * _v[p + 4] + n.Z * _v[p + 5] - d;
                    double s2 = n.X * _v[p + 6] + n.Y * _v[p + 7] + n.Z * _v[p + 8] - d;
                    // A triangle is reported when its vertex values differ in sign or any of them
                    // is zero, so a triangle touching the plane at a single vertex counts.
                    if (Math.Min(s0, Math.Min(s1, s2)) <= 0 && Math.Max(s0, Math.Max(s1, s2)) >= 0)
                        hits.Add(_order[t]);
                }
                continue;
            }
            stk[top++] = nd.Start; stk[top++] = nd.Start + 1;
        }
        return hits;
    }

    /// <summary>Plane section: for each triangle found by <see cref="QueryPlane"/> whose
    /// triangle-plane segment exists, returns the segment end points and the triangle index.</summary>
    public List<(Vec3 A, Vec3 B, int Tri)> PlaneSection(Vec3 n, double d)
    {
        var hits = new List<(Vec3, Vec3, int)>();
        var V    = Mesh.Vertices;
        // Reads the mesh's own vertices by original index, since QueryPlane returns mesh indices,
        // not permuted slots; triangles for which no segment is returned are dropped.
        foreach (int idx in QueryPlane(n, d))
        {
            var (a, b, c) = Mesh.Triangles[idx];
            var seg = MeshCut.TrianglePlaneSegment(V[a], V[b], V[c], n, d);
            if (seg.HasValue) hits.Add((seg.Value.Item1, seg.Value.Item2, idx));
        }
        return hits;
    }

    // ---------------- intersection detection ----------------

    public bool Intersects(MeshBvh other) => FindIntersections(other, 1).Count > 0;

    /// <summary>
    /// Descends both trees together from the pair of roots, pruning pairs whose boxes are disjoint
    /// and testing triangle pairs only at leaf-leaf pairs. It stops once max pairs are collected,
    /// which is how Intersects stops at the first. Pairs are (this mesh's triangle, other mesh's
    /// triangle) as mesh indices.
    /// </summary>
    public List<(int Triangle, int OtherTriangle)> FindIntersections(MeshBvh other, int max = int.MaxValue)
    {
        var hits = new List<(int, int)>();
        if (_order.Length == 0 || other._order.Length == 0) return hits;

        // A heap stack is used because the number of pending node pairs is not bounded by the
        // depth of one tree.
        var stk = new Stack<(int, int)>();
        stk.Push((0, 0));

        while (stk.Count > 0 && hits.Count < max)
        {
            var (ia, ib) = stk.Pop();
            ref Node na = ref _nodes[ia]; ref Node nb = ref other._nodes[ib];

            if (na.MinX > nb.MaxX || na.MaxX < nb.MinX || na.MinY > nb.MaxY || na.MaxY < nb.MinY
                || na.MinZ > nb.MaxZ || na.MaxZ < nb.MinZ) continue;

            bool la = na.Count > 0, lb = nb.Count > 0;
            if (la && lb)
            {
                for (int i = na.Start; i < na.Start + na.Count && hits.Count < max; i++)
                {
                    var (p0, p1, p2) = GetTri(i);
                    for (int j = nb.Start; j < nb.Start + nb.Count && hits.Count < max; j++)
                    {
                        if (TriTri((p0, p1, p2), other.GetTri(j))) hits.Add((_order[i], other._order[j]));
                    }
                }
                continue;
            }
            // Splits this node when the other is a leaf, or when both are internal and this box's
            // summed extents are at least the other's; otherwise it splits the other node. E.g.
            // extents of 1+2+3 = 6 against 2+2+2 = 6 split this node.
            if (lb || (!la && na.MaxX - na.MinX + na.MaxY - na.MinY + na.MaxZ - na.MinZ
                       >= nb.MaxX - nb.MinX + nb.MaxY - nb.MinY + nb.MaxZ - nb.MinZ))
            { stk.Push((na.Start, ib)); stk.Push((na.Start + 1, ib)); }
            else
            { stk.Push((ia, nb.Start)); stk.Push((ia, nb.Start + 1)); }
        }
        return hits;
    }

    /// <summary>
    /// Reads the cached triangle at permuted slot s.
    /// </summary>
    private (Vec3, Vec3, Vec3) GetTri(int s)
    {
        int p = 9 * s;
        return (new Vec3(_v[p], _v[p + 1], _v[p + 2]),
                new Vec3(_v[p + 3], _v[p + 4], _v[p + 5]),
                new Vec3(_v[p + 6], _v[p + 7], _v[p + 8]));
    }

    /// <summary>Triangle-triangle intersection: any of six edge-vs-triangle checks.</summary>
    public static bool TriTri((Vec3, Vec3, Vec3) p, (Vec3, Vec3, Vec3) q)
        => SegTri(p.Item1, p.Item2, q) || SegTri(p.Item2, p.Item3, q) || SegTri(p.Item3, p.Item1, q)
        || SegTri(q.Item1, q.Item2, p) || SegTri(q.Item2, q.Item3, p) || SegTri(q.Item3, q.Item1, p);

    /// <summary>
    /// Segment-triangle crossing using the same barycentric test as RayTri, with f the parameter
    /// along s0→s1 and required to lie in [0, 1]; a segment parallel to the triangle's plane (det
    /// 0) returns false.
    /// </summary>
    private static bool SegTri(Vec3 s0, Vec3 s1, (Vec3, Vec3, Vec3) t)
    {
        var e    = s1 - s0;
        var edge1 = t.Item2 - t.Item1;
        var edge2 = t.Item3 - t.Item1;
        var pv   = e.Cross(edge2);
        double det = edge1.Dot(pv);
        if (det == 0) return false;
        double inv = 1 / det;
        var tv   = s0 - t.Item1;
        double u = tv.Dot(pv) * inv;
        if (!(u >= 0) || !(u <= 1)) return false;
        var qv   = tv.Cross(edge1);
        double v = e.Dot(qv) * inv;
        if (!(v >= 0) || !(u + v <= 1)) return false;
        double f = edge2.Dot(qv) * inv;
        return f >= 0 && f <= 1;
    }

    // ---------------- SAT triangle-aabb overlap (Akenine-Möller 2001, center+halfextent) ----------------

    public static bool TriangleBoxOverlap(Vec3 boxCenter, Vec3 half, Vec3 a, Vec3 b, Vec3 c)
    {
        // Translating the triangle so the box is centered at the origin lets every axis test
        // compare against a symmetric interval [-r, r].
        var v0 = a - boxCenter; var v1 = b - boxCenter; var v2 = c - boxCenter;
        var e0 = v1 - v0; var e1 = v2 - v1; var e2 = v0 - v2;
        // The first nine axes are each triangle edge crossed with the x, y and z unit axes; any
        // single separating axis proves there is no overlap.
        if (!AxisTest(new Vec3(0,    -e0.Z,  e0.Y), v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3(0,    -e1.Z,  e1.Y), v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3(0,    -e2.Z,  e2.Y), v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3( e0.Z,  0,   -e0.X), v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3( e1.Z,  0,   -e1.X), v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3( e2.Z,  0,   -e2.X), v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3(-e0.Y,  e0.X,  0),   v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3(-e1.Y,  e1.X,  0),   v0, v1, v2, half)) return false;
        if (!AxisTest(new Vec3(-e2.Y,  e2.X,  0),   v0, v1, v2, half)) return false;

        // Next come the box's own face normals, which reduce to comparing the triangle's extent on
        // each axis with ±half.
        if (Math.Max(v0.X, Math.Max(v1.X, v2.X)) < -half.X || Math.Min(v0.X, Math.Min(v1.X, v2.X)) > half.X) return false;
        if (Math.Max(v0.Y, Math.Max(v1.Y, v2.Y)) < -half.Y || Math.Min(v0.Y, Math.Min(v1.Y, v2.Y)) > half.Y) return false;
        if (Math.Max(v0.Z, Math.Max(v1.Z, v2.Z)) < -half.Z || Math.Min(v0.Z, Math.Min(v1.Z, v2.Z)) > half.Z) return false;

        // Last is the triangle's plane normal: the box's projected radius on n must reach the
        // plane's offset n·v0.
        var n = e0.Cross(e1); double lhs = n.Dot(v0);
        double rad = half.X * Math.Abs(n.X) + half.Y * Math.Abs(n.Y) + half.Z * Math.Abs(n.Z);
        return Math.Abs(lhs) <= rad;
    }

    /// <summary>
    /// Projects the three vertices and the box onto axis, returning false when the triangle's
    /// interval lies wholly beyond rad on either side and true when the intervals touch or overlap.
    /// A zero axis, from an edge parallel to a unit axis, gives all zeros and rad 0, so it passes.
    /// </summary>
    private static bool AxisTest(Vec3 axis, Vec3 v0, Vec3 v1, Vec3 v2, Vec3 h)
    {
        double d0 = axis.Dot(v0), d1 = axis.Dot(v1), d2 = axis.Dot(v2);
        double rad = h.X * Math.Abs(axis.X) + h.Y * Math.Abs(axis.Y) + h.Z * Math.Abs(axis.Z);
        return Math.Min(d0, Math.Min(d1, d2)) > rad ? false :
               Math.Max(d0, Math.Max(d1, d2)) < -rad ? false : true;
    }
}
