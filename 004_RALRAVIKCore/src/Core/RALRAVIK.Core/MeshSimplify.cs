using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
///     Tuning for the simplifier. The defaults aim at what a print wants afterwards:
///     small silhouette change, closed shape, boundary pinned so a part that ships with
///     an open rim plane (a Plate, a tube end) does not shrink there.
/// </summary>
public sealed class SimplifyOptions
{
    /// <summary>
    ///     Pin every vertex that touches a boundary edge. On by default: an object's
    ///     footprint is read straight off its vertices.
    /// </summary>
    public bool PreserveBoundary { get; set; } = true;
    /// <summary>
    ///     Stop once the cheapest collapse costs more than this — a squared distance, in
    ///     mm², of error off the original surface. Infinite means "just reach the target";
    ///     a finite cap is what turns "decimate to 20k" into "decimate to 20k, *as long as*
    ///     the silhouette is unchanged".
    /// </summary>
    public double MaxError { get; set; } = double.PositiveInfinity;
    /// <summary>
    ///     A collapse is refused if the cosine between a surviving triangle's normal before
    ///     and after the move falls below this, which is what stops the field consuming a
    ///     thin feature by pivoting the wall instead of removing it.
    /// </summary>
    public double MinNormalDot { get; set; } = 0.2;
}

/// <summary>
///     PrusaSlicer <c>its_quadric_edge_collapse</c>, on our own mesh: Garland-Heckbert
///     error quadrics, the optimal collapse position in closed form where the system is
///     well posed, and one shared error heap across the whole surface rather than a
///     per-triangle budget — a surface has thousands-to-one ratios between its flat
///     regions and its detail, so the budget has to be spent where it buys something.
/// </summary>
public static class MeshSimplify
{
    /// <summary>Simplify to at most <paramref name="ratio"/> of the triangle count.</summary>
    public static TriangleMesh SimplifyRatio(TriangleMesh mesh, double ratio, SimplifyOptions? options = null)
        => Simplify(mesh, (int)Math.Round(mesh.Triangles.Count * Math.Clamp(ratio, 0, 1)), options);

    /// <summary>
    ///     Collapse edges, cheapest first, until at most <paramref name="targetTriangles"/>
    ///     survive. Returned mesh is a new, compacted mesh; the input is untouched. A result
    ///     the caller has to reject (the part grew back, a hole reopened) is rejected on the
    ///     <i>result</i>, not here — this call does not know the printer or the part.
    /// </summary>
    public static TriangleMesh Simplify(TriangleMesh mesh, int targetTriangles, SimplifyOptions? options = null)
    {
        // SimplifyRatio clamps the ratio to 0..1 and rounds, so 1000 triangles at 0.25 gives a
        // target of 250, and a ratio above 1 returns a copy.
        options ??= new SimplifyOptions();
        int nt = mesh.Triangles.Count;
        int nv = mesh.Vertices.Count;
        // The caller always gets a new mesh, even when there is nothing to collapse or the input
        // is empty.
        if (targetTriangles >= nt || nt == 0) return MeshMath.Clone(mesh);
        // A negative target means collapse as far as the locks, MaxError and the orientation
        // checks allow.
        targetTriangles = Math.Max(0, targetTriangles);

        // Working copies: collapses rewrite vertex indices and deleted triangles linger in
        // the triangle list until the final compaction, so the original is never mutated.
        var pos = mesh.Vertices.ToArray();
        var tri = new int[3 * nt];
        var alive = new bool[nt];
        // Ten doubles per vertex, laid out as described at AddPlane.
        var q    = new double[10 * nv];
        // Only live triangles contribute to a vertex quadric; one with a zero normal adds nothing.
        int aliveCount = 0;
        for (int t = 0; t < nt; t++)
        {
            var (a, b, c) = mesh.Triangles[t];
            tri[3 * t] = a; tri[3 * t + 1] = b; tri[3 * t + 2] = c;
            // A triangle that repeats an index is dead from the start: it is never counted, never
            // indexed and never emitted.
            alive[t] = a != b && b != c && a != c;
            if (!alive[t]) continue;
            aliveCount++;
            var n = MeshMath.RawNormal(pos[a], pos[b], pos[c]);
            double len = n.Length;
            // A zero-area triangle stays live but contributes no plane.
            if (len == 0) continue;
            var u = n / len;
            double d = -u.Dot(pos[a]);
            AddPlane(q, a, u, d, len / 2);     // area-weighted: a big face is the surface
            AddPlane(q, b, u, d, len / 2);
            AddPlane(q, c, u, d, len / 2);
        }

        // Incidence, built once and patched through each collapse.
        var vt = new List<int>[nv];
        for (int v = 0; v < nv; v++) vt[v] = new List<int>(6);
        for (int t = 0; t < nt; t++) if (alive[t])
        {
            vt[tri[3 * t]].Add(t); vt[tri[3 * t + 1]].Add(t); vt[tri[3 * t + 2]].Add(t);
        }

        var locked = new bool[nv];
        // The topology is built from the same triangle list, so h / 3 indexes alive. A negative
        // twin marks an open edge, and both of its ends are pinned.
        var top = new MeshTopology(mesh);
        if (options.PreserveBoundary)
            for (int h = 0; h < top.Twin.Length; h++)
                if (top.Twin[h] < 0 && alive[h / 3]) { locked[top.From(h)] = true; locked[top.To(h)] = true; }

        var valive = new bool[nv];
        Array.Fill(valive, true);
        // Bumped whenever a collapse touches a vertex. Queue entries carry the stamps from push
        // time so that stale ones can be recognised.
        var stamp = new int[nv];
        var heap = new PriorityQueue<(int a, int b, int sa, int sb), double>();
        var nbA = new HashSet<int>();
        var nbB = new HashSet<int>();
        void Push(int a, int b)
        {
            // An edge with both ends locked is never queued.
            if (!TryCollapse(a, b, out double cost, out _, out _)) return;
            heap.Enqueue((a, b, stamp[a], stamp[b]), cost);
        };

        // Where the edge a-b would collapse to, what it costs and which endpoint survives.
        bool TryCollapse(int a, int b, out double cost, out Vec3 target, out int keep)
        {
            cost = 0;
            target = default;
            keep = a;
            bool lockA = locked[a], lockB = locked[b];
            if (lockA && lockB) return false;
            // With one end pinned, the collapse lands on that end, so a locked vertex never moves.
            if (lockA) { target = pos[a]; keep = a; cost = Cost(a, b, target); return true; }
            if (lockB) { target = pos[b]; keep = b; cost = Cost(a, b, target); return true; }

            if (OptimalPosition(a, b, out var best))
            {
                target = best;
                cost = Cost(a, b, best);
            }
            else
            {
                var middle = (pos[a] + pos[b]) * 0.5;
                double costA = Cost(a, b, pos[a]);
                double costB = Cost(a, b, pos[b]);
                double costM = Cost(a, b, middle);
                // Ties prefer a, then b, then the middle.
                if (costA <= costB && costA <= costM) { target = pos[a]; cost = costA; }
                else if (costB <= costM) { target = pos[b]; cost = costB; }
                else { target = middle; cost = costM; }
            }

            // An ill-conditioned optimum can land far off the edge; fall back to its middle.
            double edge = (pos[a] - pos[b]).Length;
            // The midpoint and end candidates lie within half an edge of the middle, so only a
            // solved optimum can trip this. For an edge of length 1, a target more than 2 from the
            // middle is replaced.
            if ((target - (pos[a] + pos[b]) * 0.5).Length > 2 * edge + 1e-9)
            {
                var middle = (pos[a] + pos[b]) * 0.5;
                target = middle;
                cost = Cost(a, b, middle);
            }
            // With neither end locked, a always survives and b is removed.
            keep = a;
            return true;
        }

        // pᵀ(Qa + Qb)p for p = (x, y, z, 1).
        double Cost(int a, int b, Vec3 p)
        {
            int oa = 10 * a, ob = 10 * b;
            double Q(int i) => q[oa + i] + q[ob + i];
            double x = p.X, y = p.Y, z = p.Z;
            double e = Q(0) * x * x + 2 * Q(1) * x * y + 2 * Q(2) * x * z + 2 * Q(3) * x
                     + Q(4) * y * y + 2 * Q(5) * y * z + 2 * Q(6) * y
                     + Q(7) * z * z + 2 * Q(8) * z + Q(9);
            // Rounding can make this sum of squares slightly negative. The clamp keeps heap
            // priorities and the MaxError test non-negative.
            return Math.Max(0, e);
        }

        // The minimiser of the summed quadric, when its 3x3 part is well conditioned.
        bool OptimalPosition(int a, int b, out Vec3 x)
        {
            int oa = 10 * a, ob = 10 * b;
            double axx = q[oa] + q[ob];
            double axy = q[oa + 1] + q[ob + 1];
            double axz = q[oa + 2] + q[ob + 2];
            double bx  = q[oa + 3] + q[ob + 3];
            double ayy = q[oa + 4] + q[ob + 4];
            double ayz = q[oa + 5] + q[ob + 5];
            double by  = q[oa + 6] + q[ob + 6];
            double azz = q[oa + 7] + q[ob + 7];
            double bz  = q[oa + 8] + q[ob + 8];
            // This solves A·x = −b for the symmetric 3x3 part A and linear part b of the summed
            // quadric.
            double det = axx * (ayy * azz - ayz * ayz) - axy * (axy * azz - ayz * axz) + axz * (axy * ayz - ayy * axz);
            double scale = Math.Abs(axx) + Math.Abs(ayy) + Math.Abs(azz);
            x = default;
            // Since det scales as the cube of the diagonal, the threshold is independent of mesh
            // size and weights. A flat patch, where every plane shares one normal, gives det 0 and
            // falls back to the candidates.
            if (scale == 0 || Math.Abs(det) < 1e-9 * scale * scale * scale) return false;
            double inv = 1 / det;
            // Because A is symmetric, its inverse is too, so six cofactors are enough.
            double ixx = (ayy * azz - ayz * ayz) * inv;
            double ixy = (axz * ayz - axy * azz) * inv;
            double ixz = (axy * ayz - axz * ayy) * inv;
            double iyy = (axx * azz - axz * axz) * inv;
            double iyz = (axz * axy - axx * ayz) * inv;
            double izz = (axx * ayy - axy * axy) * inv;
            x = new Vec3(-(ixx * bx + ixy * by + ixz * bz),
                         -(ixy * bx + iyy * by + iyz * bz),
                         -(ixz * bx + iyz * by + izz * bz));
            return double.IsFinite(x.X) && double.IsFinite(x.Y) && double.IsFinite(x.Z);
        }

        bool HasVertex(int t, int v) => tri[3 * t] == v || tri[3 * t + 1] == v || tri[3 * t + 2] == v;

        bool Collapse(int a, int b)
        {
            if (!TryCollapse(a, b, out _, out var target, out int keep)) return false;
            int gone = keep == a ? b : a;

            nbA.Clear();
            nbB.Clear();
            int shared = 0;
            foreach (int t in vt[keep]) if (alive[t])
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[3 * t + k];
                    if (v != keep) nbA.Add(v);
                }
            foreach (int t in vt[gone]) if (alive[t])
            {
                if (HasVertex(t, keep)) shared++;
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[3 * t + k];
                    if (v != gone) nbB.Add(v);
                }
            }
            // No live triangle holds both vertices, so a and b are no longer joined by an edge.
            if (shared == 0) return false;

            // Link condition: the endpoints may only share the neighbours of the triangles
            // on the edge, otherwise the collapse pinches the surface.
            int common = 0;
            foreach (int v in nbB) if (v != keep && nbA.Contains(v)) common++;
            // For an interior manifold edge, shared is 2, and the two opposite vertices must be
            // the only common neighbours. A third would fuse two sheets.
            if (common != shared) return false;
            // Both fans end up at target, so each is checked with the other end's triangles
            // excluded.
            if (!KeepsOrientation(keep, gone, target) || !KeepsOrientation(gone, keep, target)) return false;

            pos[keep] = target;
            // The survivor keeps both quadrics, so later costs still measure distance to every
            // original plane.
            for (int s = 0; s < 10; s++) q[10 * keep + s] += q[10 * gone + s];
            valive[gone] = false;
            // Bumping both stamps invalidates every queued entry that names either vertex.
            stamp[keep]++;
            stamp[gone]++;

            foreach (int t in vt[gone]) if (alive[t])
            {
                if (HasVertex(t, keep))
                {
                    // Triangles holding both vertices become degenerate and die, typically two per
                    // interior collapse.
                    alive[t] = false;
                    aliveCount--;
                }
                else
                {
                    for (int k = 0; k < 3; k++) if (tri[3 * t + k] == gone) tri[3 * t + k] = keep;
                    vt[keep].Add(t);
                }
            }
            vt[gone].Clear();
            // This also drops triangles that died in earlier collapses but were still listed.
            vt[keep].RemoveAll(t => !alive[t]);

            nbA.Clear();
            foreach (int t in vt[keep])
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[3 * t + k];
                    if (v != keep) nbA.Add(v);
                }
            // Every edge around the survivor is re-priced, because its older entries are now stale
            // by stamp.
            foreach (int v in nbA) Push(keep, v);
            return true;
        }

        // Moving `moving` to target must neither flatten nor fold a triangle that survives.
        bool KeepsOrientation(int moving, int other, Vec3 target)
        {
            foreach (int t in vt[moving])
            {
                if (!alive[t]) continue;
                int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
                if (i0 == other || i1 == other || i2 == other) continue;
                Vec3 p0 = pos[i0], p1 = pos[i1], p2 = pos[i2];
                var before = MeshMath.RawNormal(p0, p1, p2);
                if (i0 == moving) p0 = target;
                else if (i1 == moving) p1 = target;
                else p2 = target;
                var after = MeshMath.RawNormal(p0, p1, p2);
                double lenBefore = before.Length;
                double lenAfter = after.Length;
                // A triangle may not become flat relative to its own earlier size. The 1e-300
                // floor keeps the bound positive when it was already flat.
                if (lenAfter <= 1e-12 * Math.Max(1e-300, lenBefore)) return false;
                // At the default 0.2, any turn past about 78 degrees is refused.
                if (lenBefore > 0 && before.Dot(after) < options.MinNormalDot * lenBefore * lenAfter) return false;
            }
            return true;
        }

        // Seed over edges, and re-seed a few passes: collapsing t creates new edges between
        // t's neighbours, and a single pass would only ever see the original ones.
        for (int pass = 0; pass < 4 && aliveCount > targetTriangles; pass++)
        {
            heap.Clear();
            var seen = new HashSet<long>(EdgeKeyComparer.Instance);
            for (int t = 0; t < nt; t++) if (alive[t])
                for (int k = 0; k < 3; k++)
                {
                    int a = tri[3 * t + k], b = tri[3 * t + (k + 1) % 3];
                    // The smaller index goes in the high word and the larger in the low word, so
                    // a-b and b-a produce one key.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (seen.Add(key)) Push(a, b);
                }

            int fresh = 0;
            while (aliveCount > targetTriangles && heap.TryDequeue(out var e, out double cost))
            {
                // The heap pops the cheapest entry first, so once one exceeds MaxError the rest do
                // too and the pass ends.
                if (cost > options.MaxError) { heap.Clear(); break; }
                // A popped edge is only trusted if neither endpoint moved since it was pushed:
                // position, quadric, neighbour set and which of a and b survived are all
                // captured by "both stamps unchanged", so the decision below is the one the
                // edge was priced with.
                if (!valive[e.a] || !valive[e.b] || stamp[e.a] != e.sa || stamp[e.b] != e.sb) continue;
                if (Collapse(e.a, e.b)) fresh++;
            }
            // A pass with no collapse would repeat exactly, so there is no need to run more of the
            // four.
            if (fresh == 0) break;
        }

        // Compact.
        var res = new TriangleMesh();
        // Survivors are renumbered in first-use order, so removed and unreferenced vertices
        // disappear.
        var map = new int[nv]; Array.Fill(map, -1);
        int Vert(int i)
        {
            if (map[i] < 0) { map[i] = res.Vertices.Count; res.Vertices.Add(pos[i]); }
            return map[i];
        }
        for (int t = 0; t < nt; t++) if (alive[t])
        {
            int a = tri[3 * t], b = tri[3 * t + 1], c = tri[3 * t + 2];
            if (a == b || b == c || a == c) continue;
            res.Triangles.Add((Vert(a), Vert(b), Vert(c)));
        }
        return res;
    }

    // q is ten doubles per vertex: the symmetric 4x4 quadric Σ f·fᵀ of the planes containing
    // that vertex, in homogeneous coordinates.
    private static void AddPlane(double[] q, int v, Vec3 n, double d, double w)
    {
        // Slots are xx, xy, xz, xd, yy, yz, yd, zz, zd, dd. Cost doubles the off-diagonal terms
        // because each is stored once.
        int o = 10 * v;
        q[o + 0] += w * n.X * n.X; q[o + 1] += w * n.X * n.Y; q[o + 2] += w * n.X * n.Z; q[o + 3] += w * n.X * d;
        q[o + 4] += w * n.Y * n.Y; q[o + 5] += w * n.Y * n.Z; q[o + 6] += w * n.Y * d;
        q[o + 7] += w * n.Z * n.Z; q[o + 8] += w * n.Z * d;
        q[o + 9] += w * d * d;
    }
}
