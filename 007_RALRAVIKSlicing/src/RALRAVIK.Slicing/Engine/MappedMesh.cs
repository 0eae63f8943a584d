/*
 * Turns a world-space mesh into per-vertex surface coordinates A, B and W plus a triangle list
 * ready for sectioning. For a linear PlanarField, Build reuses the input arrays as they are.
 * Otherwise it copies vertices and triangles into lists, runs Refine when the map is not linear,
 * and then maps every vertex in parallel. Each Refine pass first flags the edges of every triangle
 * in parallel, then rebuilds the triangle list serially. Triangles that share an edge reuse one
 * midpoint vertex, and Src carries each child triangle's source part.
 */
using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing.Engine;

/// <summary>
/// A <see cref="MeshData"/> already mapped into surface coordinates, optionally refined so that every
/// triangle's image under the inverse map is within the requested chord tolerance of planar. This is
/// the object that actually gets sliced: round-worldwise is handled before a single section plane exists.
/// </summary>
internal sealed class MappedMesh
{
    /// <summary>
    /// Refinement stops after MaxPasses passes, or before any pass whose worst-case triangle count
    /// would exceed TriangleBudget.
    /// </summary>
    const int MaxPasses = 14, TriangleBudget = 30_000_000;
    /// <summary>
    /// Edges shorter than this in world space are never split, even if the map bends across them.
    /// </summary>
    const double MinEdge = 0.01;

    public double[] A = [], B = [], W = [];
    public int[] T = [];
    public int[] Src = [];
    public int NV, NT;
    public double Period;
    public int AddedTriangles;
    public bool BudgetHit;

    /// <summary>
    /// Map and refine. <paramref name="tol"/> is a chord tolerance in mm: a triangle is split (by edge
    /// midpoints, repeatedly) until the deviation, measured in *world* space, of its inverse image's
    /// straight chord from that image is <= tol. A linear map is short-circuited and never refines.
    /// </summary>
    public static MappedMesh Build(MeshData m, ISliceMap map, double tol, CancellationToken ct)
    {
        var r = new MappedMesh { Period = map.Period };
        if (map.IsLinear && map is PlanarField)
        {
            // The result shares the input's arrays rather than copying them.
            r.A = m.X; r.B = m.Y; r.W = m.Z; r.T = m.T; r.NV = m.NV; r.NT = m.NT; r.Src = m.Src;
            return r;
        }

        var P = new List<Vec3>(m.NV);
        for (int i = 0; i < m.NV; i++) P.Add(m.P(i));
        var T = new List<int>(m.T.Length);
        for (int i = 0; i < m.NT * 3; i++) T.Add(m.T[i]);
        // If Src does not have one entry per triangle, each triangle becomes its own source
        // (0..NT-1).
        var src = new List<int>(m.Src.Length == m.NT ? m.Src : Enumerable.Range(0, m.NT));

        // A linear map other than PlanarField skips refinement but is still mapped per vertex
        // below.
        if (!map.IsLinear) Refine(P, T, src, map, tol, ct, out r.BudgetHit);

        r.NV = P.Count;
        r.T = T.ToArray();
        r.NT = r.T.Length / 3;
        r.AddedTriangles = r.NT - m.NT;
        r.Src = src.ToArray();
        r.A = new double[r.NV];
        r.B = new double[r.NV];
        r.W = new double[r.NV];
        Parallel.For(0, r.NV, new ParallelOptions { CancellationToken = ct }, i =>
        {
            map.Map(P[i], out double a, out double b, out double w);
            r.A[i] = a; r.B[i] = b; r.W[i] = w;
        });
        return r;
    }

    static bool Need(List<Vec3> P, ISliceMap map, int i, int j, double tol)
    {
        // Both triangles on an edge test it in the same endpoint order. They therefore reach the
        // same split decision, so no edge is split on one side only.
        if (i > j) (i, j) = (j, i);
        Vec3 a = P[i], b = P[j];
        if ((b - a).Length < MinEdge) return false;
        return map.Nonlinearity(a, b) > tol;
    }

    static void Refine(List<Vec3> P, List<int> T, List<int> S, ISliceMap map, double tol, CancellationToken ct,
                       out bool budgetHit)
    {
        budgetHit = false;
        for (int pass = 0; pass < MaxPasses; pass++)
        {
            ct.ThrowIfCancellationRequested();
            int nt = T.Count / 3;
            var mask = new byte[nt];
            int flagged = 0;
            var Pl = P;
            var Tl = T;
            Parallel.For(0, nt,
                new ParallelOptions { CancellationToken = ct },
                () => 0,
                (t, _, acc) =>
                {
                    int a = Tl[3 * t], b = Tl[3 * t + 1], c = Tl[3 * t + 2];
                    byte m = 0;
                    if (Need(Pl, map, a, b, tol)) m |= 1;
                    if (Need(Pl, map, b, c, tol)) m |= 2;
                    if (Need(Pl, map, c, a, tol)) m |= 4;
                    mask[t] = m;
                    return acc + (m == 0 ? 0 : 1);
                },
                acc => Interlocked.Add(ref flagged, acc));

            if (flagged == 0) return;
            // Splitting a triangle adds at most three triangles, so nt + 3·flagged is an upper
            // bound. For example, nt = 29,999,000 and flagged = 400 gives 30,000,200, which sets
            // BudgetHit and keeps the previous pass's mesh.
            if (nt + 3L * flagged > TriangleBudget) { budgetHit = true; return; }

            var mids = new Dictionary<long, int>();
            var nT = new List<int>(T.Count + flagged * 9);
            var nS = new List<int>(S.Count + flagged * 3);
            int src = 0;
            int Mid(int a, int b)
            {
                if (a > b) (a, b) = (b, a);
                // The ordered pair is packed into one long key; casting to uint keeps b from
                // sign-extending over a.
                long key = ((long)a << 32) | (uint)b;
                if (!mids.TryGetValue(key, out int m))
                {
                    m = P.Count;
                    P.Add((P[a] + P[b]) * 0.5);
                    mids[key] = m;
                }
                return m;
            }
            // Each child triangle takes the src of the parent currently being split.
            void Add(int a, int b, int c) { nT.Add(a); nT.Add(b); nT.Add(c); nS.Add(src); }

            for (int t = 0; t < nt; t++)
            {
                int a = T[3 * t], b = T[3 * t + 1], c = T[3 * t + 2];
                src = S[t];
                // Mask bit 1 marks edge ab, bit 2 marks bc and bit 4 marks ca. Every case keeps
                // the parent's a→b→c winding.
                switch (mask[t])
                {
                    case 0: Add(a, b, c); break;
                    case 1: { int ab = Mid(a, b); Add(a, ab, c); Add(ab, b, c); break; }
                    case 2: { int bc = Mid(b, c); Add(a, b, bc); Add(a, bc, c); break; }
                    case 4: { int ca = Mid(c, a); Add(a, b, ca); Add(ca, b, c); break; }
                    // With ab and bc flagged, the corner triangle (ab, b, bc) is cut off and the
                    // remaining quad is split through bc.
                    case 3: { int ab = Mid(a, b), bc = Mid(b, c); Add(ab, b, bc); Add(a, ab, bc); Add(a, bc, c); break; }
                    case 6: { int bc = Mid(b, c), ca = Mid(c, a); Add(bc, c, ca); Add(a, b, bc); Add(a, bc, ca); break; }
                    case 5: { int ab = Mid(a, b), ca = Mid(c, a); Add(a, ab, ca); Add(ab, b, c); Add(ab, c, ca); break; }
                    default:
                    {
                        // All three edges are flagged, so the triangle splits into three corner
                        // triangles plus the centre triangle (ab, bc, ca).
                        int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                        Add(a, ab, ca); Add(ab, b, bc); Add(ca, bc, c); Add(ab, bc, ca);
                        break;
                    }
                }
            }
            T.Clear(); T.AddRange(nT);
            S.Clear(); S.AddRange(nS);
        }
    }
}
