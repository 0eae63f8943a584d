using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing.Engine;

/// <summary>
/// Section a mapped mesh at many levels at once. Every level is independent, so each one chains and
/// nests on its own thread; within a level nothing is parallel, which keeps the hot path simple.
/// </summary>
internal static class Sectioner
{
    /// <summary>
    /// True section: triangles crossing <paramref name="levels"/>[k], as closed world-space loops.
    /// </summary>
    public static List<ChainedLoop>[] Section(MappedMesh mm, double[] levels, double closingRadius,
        CancellationToken ct, Action? levelDone, out int droppedOpen)
    {
        int nl = levels.Length, nt = mm.NT;
        var result = new List<ChainedLoop>[nl];
        droppedOpen = 0;
        if (nl == 0) return result;

        // Each triangle touches a contiguous run of levels, so a sorted-array build is one counting
        // pass + one prefix sum instead of millions of small list appends.
        var lo = new int[nt]; var hi = new int[nt];
        var W = mm.W; var T = mm.T;
        Parallel.For(0, nt, new ParallelOptions { CancellationToken = ct }, t =>
        {
            double w0 = W[T[3 * t]], w1 = W[T[3 * t + 1]], w2 = W[T[3 * t + 2]];
            double mn = Math.Min(w0, Math.Min(w1, w2)), mx = Math.Max(w0, Math.Max(w1, w2));
            // First level strictly above mn, last level <= mx.
            int a = FirstGreater(levels, mn), b = LastLessOrEqual(levels, mx);
            if (a <= b) { lo[t] = a; hi[t] = b; } else { lo[t] = 1; hi[t] = 0; }
        });
        // CSR layout: level k's triangles are bucket[start[k]..start[k+1]). For example, if one
        // triangle spans levels 0–1 and another only level 1, the counts are [1,2] and start is
        // [0,1,3].
        var start = new int[nl + 1];
        for (int t = 0; t < nt; t++)
            for (int k = lo[t]; k <= hi[t]; k++) start[k + 1]++;
        for (int k = 0; k < nl; k++) start[k + 1] += start[k];
        var bucket = new int[start[nl]];
        // Fill from a copy so start keeps its offsets. The serial fill keeps each level's
        // triangles in ascending index order, which makes output deterministic.
        var fill = (int[])start.Clone();
        for (int t = 0; t < nt; t++)
            for (int k = lo[t]; k <= hi[t]; k++) bucket[fill[k]++] = t;

        int dropped = 0;
        Parallel.For(0, nl, new ParallelOptions { CancellationToken = ct }, k =>
        {
            var seg = new SegmentBuffer();
            double c = levels[k];
            for (int i = start[k]; i < start[k + 1]; i++) TriSegment(mm, bucket[i], c, seg);
            // A level set of a position surface that actually closes in world space is boundary-free;
            // anything left open is a pinhole/edge-on artefact and would only spray stray points.
            result[k] = LoopChainer.Chain(seg, closingRadius, mm.Period, out int d);
            // Only non-zero counts touch the shared counter.
            if (d > 0) Interlocked.Add(ref dropped, d);
            levelDone?.Invoke();
        });
        droppedOpen = dropped;
        return result;
    }

    /// <summary>
    /// Marker sections: triangles whose source part carries a non-zero <paramref name="tagOfSrc"/>, as
    /// unchained tagged segments. One pass covers every tag.
    /// </summary>
    public static List<(byte Tag, Vec2 A, Vec2 B)>[] Tagged(MappedMesh mm, double[] levels,
        Func<int, byte> tagOfSrc, bool includeZero, CancellationToken ct)
    {
        int nl = levels.Length, nt = mm.NT;
        var res = new List<(byte, Vec2, Vec2)>[nl];
        for (int k = 0; k < nl; k++) res[k] = [];
        if (nl == 0) return res;

        var tags = new byte[nt];
        bool any = false;
        for (int t = 0; t < nt; t++)
        {
            tags[t] = tagOfSrc(mm.Src.Length == nt ? mm.Src[t] : t);
            any |= tags[t] != 0;
        }
        // When no triangle is tagged and zero is excluded, every level returns an empty list.
        if (!any && !includeZero) return res;

        var W = mm.W; var T = mm.T;
        var lists = new List<int>[nl];
        for (int k = 0; k < nl; k++) lists[k] = [];
        for (int t = 0; t < nt; t++)
        {
            if (tags[t] == 0 && !includeZero) continue;
            double w0 = W[T[3 * t]], w1 = W[T[3 * t + 1]], w2 = W[T[3 * t + 2]];
            int a = FirstGreater(levels, Math.Min(w0, Math.Min(w1, w2)));
            int b = LastLessOrEqual(levels, Math.Max(w0, Math.Max(w1, w2)));
            for (int k = a; k <= b; k++) lists[k].Add(t);
        }
        Parallel.For(0, nl, new ParallelOptions { CancellationToken = ct }, k =>
        {
            var seg = new SegmentBuffer();
            foreach (int t in lists[k])
            {
                // The buffer is cleared per triangle, so Count == 1 means this triangle alone
                // produced one segment.
                seg.Clear();
                TriSegment(mm, t, levels[k], seg);
                // res[k] is written only by iteration k, so no locking is needed.
                if (seg.Count == 1) res[k].Add((tags[t], seg.PS[0], seg.PE[0]));
            }
        });
        return res;
    }

    /// <summary>Index of the first element of sorted <paramref name="a"/> that is &gt; <paramref name="x"/>.</summary>
    static int FirstGreater(double[] a, double x)
    {
        int lo = 0, hi = a.Length;
        // Returns a.Length when no element exceeds x. LastLessOrEqual then gives -1 when every
        // level is above x.
        while (lo < hi) { int m = (lo + hi) >> 1; if (a[m] > x) hi = m; else lo = m + 1; }
        return lo;
    }

    static int LastLessOrEqual(double[] a, double x) => FirstGreater(a, x) - 1;

    /// <summary>
    /// Clip one triangle against a plane, emitting into <paramref name="seg"/> the intersection mapped to
    /// the plane of coordinate <paramref name="c"/>. Hot path: zero allocations.
    /// </summary>
    unsafe static void TriSegment(MappedMesh mm, int t, double c, SegmentBuffer seg)
    {
        int* v = stackalloc int[3];
        v[0] = mm.T[3 * t]; v[1] = mm.T[3 * t + 1]; v[2] = mm.T[3 * t + 2];
        ReadOnlySpan<int> idx = new(v, 3);
        var W = mm.W;
        Span<double> shift = stackalloc double[3];

        int above = 0;
        // A vertex exactly on the plane counts as above. All three on one side means no crossing.
        for (int k = 0; k < 3; k++) if (W[idx[k]] >= c) above++;
        if (above == 0 || above == 3) return;

        // A periodic surface compares as a covering space: measure each vertex's longitude relative to
        // the others so a seam crossing stays a local 3D crossing instead of becoming two short
        // segments on either side of a seam that is far away in (λ, u).
        if (mm.Period > 0)
        {
            var A = mm.A; double mn = double.MaxValue, mx = double.MinValue;
            for (int k = 0; k < 3; k++)
            {
                double a = A[idx[k]];
                if (double.IsNaN(a)) continue;
                mn = Math.Min(mn, a);
                mx = Math.Max(mx, a);
            }
            // A spread over half a period means the triangle straddles the seam, so negative
            // longitudes are lifted by one period. For example, with Period 360, longitudes 170
            // and −175 become 170 and 185. NaN longitudes are ignored.
            if (mx - mn > mm.Period / 2)
                for (int k = 0; k < 3; k++)
                {
                    double a = A[idx[k]];
                    if (!double.IsNaN(a) && a < 0) shift[k] = mm.Period;
                }
        }

        bool one = above == 1;
        int s = 0;
        // s is the lone vertex on its side: the single one above when above == 1, otherwise the
        // single one below.
        for (int k = 0; k < 3; k++) if ((W[idx[k]] >= c) == one) { s = k; break; }
        int a2 = (s + 1) % 3, b2 = (s + 2) % 3;
        // The two branches emit endpoints in opposite edge order, so the segment direction follows
        // the triangle winding whichever side s is on. Key names each crossed edge independently
        // of direction, for chaining.
        if (one)
            seg.Add(Key(idx[s], idx[a2]), Key(idx[b2], idx[s]), Pt(mm, idx[s], idx[a2], shift[s], shift[a2], c),
                    Pt(mm, idx[b2], idx[s], shift[b2], shift[s], c));
        else
            seg.Add(Key(idx[b2], idx[s]), Key(idx[s], idx[a2]), Pt(mm, idx[b2], idx[s], shift[b2], shift[s], c),
                    Pt(mm, idx[s], idx[a2], shift[s], shift[a2], c));
    }

    static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    /// <summary>
    /// Plane intersection in the canonical (lower-index, higher-index) vertex order. Parameterising
    /// every crossing of an edge back to its smaller-index end makes the two triangles that share the
    /// edge compute the *bit-identical* point, which is what lets the chainer key points exactly.
    /// </summary>
    static Vec2 Pt(MappedMesh mm, int p, int q, double sp, double sq, double c)
    {
        // The shifts are swapped together with the indices so each shift stays with its vertex.
        if (p > q) { (p, q) = (q, p); (sp, sq) = (sq, sp); }
        double wp = mm.W[p], wq = mm.W[q];
        // Pt is only called on edges with one end `>= c` and one `< c`, so wq − wp is never zero.
        double t = (c - wp) / (wq - wp);
        double ap = mm.A[p] + sp, aq = mm.A[q] + sq;
        // A NaN longitude takes the other end's value; if both are NaN, 0 is used.
        if (double.IsNaN(ap)) ap = double.IsNaN(aq) ? 0 : aq;
        if (double.IsNaN(aq)) aq = ap;
        return new Vec2(ap + (aq - ap) * t, mm.B[p] + (mm.B[q] - mm.B[p]) * t);
    }
}
