/*
 * Turns a model's body volumes into per-layer island polygons, with support volumes cut away, by
 * giving each mesh vertex a scalar value and tracing where each layer's level crosses the
 * triangles. Slice merges the volumes of each kind into one transformed mesh, calls SliceMesh for
 * bodies and then supports over separate progress ranges, and subtracts and filters the results
 * per layer. SliceMesh evaluates one shared field once when all surfaces are of one matching
 * family; otherwise it computes a signed distance per surface. Loops stitches the crossing
 * segments into polygons, and Refine first subdivides triangles near a cone's rim.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
namespace RALRAVIK.Engine.Fallbacks;

[Fallback("Slicing")]
public sealed class FallbackSlicer : ISlicer
{
    public IReadOnlyList<LayerSlice> Slice(ModelObject obj, LayerPlan plan, ConfigSet settings, IProgressSink progress)
    {
        // Merges every volume of kind k into one mesh, applying the object transform composed with
        // the volume's own transform. Indices are shifted by the vertex count already added: a
        // second volume after 100 vertices maps its index 0 to 100.
        TriangleMesh Volumes(VolumeKind k)
        {
            var r = new TriangleMesh();
            foreach (var v in obj.Volumes.Where(v => v.Kind == k))
            {
                var tr = obj.Transform * v.Transform; int off = r.Vertices.Count;
                foreach (var p in v.Mesh.Vertices) r.Vertices.Add(tr.Apply(p));
                foreach (var (a, b, c) in v.Mesh.Triangles) r.Triangles.Add((a + off, b + off, c + off));
            }
            return r;
        }
        var surfaces = plan.Surfaces;
        var slices = new LayerSlice[surfaces.Count];
        if (surfaces.Count == 0) return slices;
        var bodyMesh = Volumes(VolumeKind.Body);
        var supMesh = Volumes(VolumeKind.Support);
        // Bodies report progress over 0 to 0.8 and supports over 0.8 to 0.95, and the closing
        // report sets 1. Supports are sliced only when a support mesh has triangles, otherwise
        // null.
        var bodies = SliceMesh(bodyMesh, surfaces, progress, 0, 0.8);
        var supports = supMesh.Triangles.Count > 0 ? SliceMesh(supMesh, surfaces, progress, 0.8, 0.15) : null;
        for (int i = 0; i < surfaces.Count; i++)
        {
            var loops = bodies[i];
            if (supports != null && supports[i].Count > 0)
                loops = PolyOps.Difference(loops, supports[i]);
            // Drops islands of area 0.001 or less, including slivers left by the support
            // difference.
            loops = loops.Where(e => e.Area() > 0.001).ToList();
            slices[i] = new LayerSlice { Surface = surfaces[i], ObjectId = obj.Id };
            slices[i].Islands.AddRange(loops);
        }
        progress.Report("slice", 1, null);
        return slices;
    }

    public static List<ExPolygon>[] SliceMesh(TriangleMesh mesh, IReadOnlyList<ILayerSurface> surfaces, IProgressSink progress, double p0 = 0, double pw = 1)
    {
        var res = new List<ExPolygon>[surfaces.Count];
        for (int i = 0; i < res.Length; i++) res[i] = new List<ExPolygon>();
        if (mesh.Triangles.Count == 0) return res;
        Func<Vec3, double>?field = null;
        var cut = new double[surfaces.Count];
        // The single field from the first surface may serve every layer only because SameFamily
        // requires all surfaces to be planar, or cones with equal R0, angle and center.
        if (surfaces.All(s => s is ISurfaceExtras) && SameFamily(surfaces))
        {
            field = ((ISurfaceExtras)surfaces[0]).Field;
            // The cut sits half a thickness below the level, so Level 2.0 with Thickness 0.2 gives
            // 1.9. LowerBound below assumes these cuts ascend.
            for (int i = 0; i < surfaces.Count; i++) { var s = surfaces[i]; cut[i] = ((ISurfaceExtras)s).Level - s.Thickness / 2; }
            if (surfaces[0] is ConicalSurface cs) mesh = Refine(mesh, cs);
        }

        if (field != null)
        {
            var f = mesh.Vertices.Select(field).ToArray();
            var buckets = new List<int>[surfaces.Count];
            for (int t = 0; t < mesh.Triangles.Count; t++)
            {
                var (a, b, c) = mesh.Triangles[t];
                var lo = Math.Min(f[a], Math.Min(f[b], f[c])); var hi = Math.Max(f[a], Math.Max(f[b], f[c]));
                // A triangle joins each layer whose cut lies in [lo, hi). With values 1.0, 1.5,
                // 2.5 and cuts 0.9, 1.9, 2.9, LowerBound gives index 1 and only that layer gets
                // the triangle. Layers without triangles keep a null bucket and an empty result.
                for (int i = LowerBound(cut, lo); i < cut.Length && cut[i] < hi; i++)
                    (buckets[i] ??= new()).Add(t);
            }
            int done = 0;
            Parallel.For(0, surfaces.Count, new ParallelOptions { CancellationToken = progress.Token }, i =>
            {
                if (buckets[i] != null) res[i] = Loops(mesh, f, cut[i], buckets[i]);
                // Completions are counted atomically because layers finish in parallel, and
                // progress is reported every 32 layers.
                int d = Interlocked.Increment(ref done);
                if (d % 32 == 0) progress.Report("slice", p0 + pw * d / surfaces.Count, null);
            });
            return res;
        }

        Parallel.For(0, surfaces.Count, new ParallelOptions { CancellationToken = progress.Token }, i =>
        {
            var s = surfaces[i];
            // Without a shared field, every layer evaluates its own signed distance for all
            // vertices and scans every triangle.
            var f = mesh.Vertices.Select(v => s.SignedDistance(v)).ToArray();
            res[i] = Loops(mesh, f, -s.Thickness / 2, Enumerable.Range(0, mesh.Triangles.Count));
        });
        return res;
    }

    private static bool SameFamily(IReadOnlyList<ILayerSurface> s)
    {
        if (s[0] is PlanarSurface) return s.All(x => x is PlanarSurface);
        // Any other surface type, or mixed families, returns false and sends SliceMesh to the
        // per-surface path.
        if (s[0] is ConicalSurface c0) return s.All(x => x is ConicalSurface c && c.R0 == c0.R0 && c.AngleDeg == c0.AngleDeg && c.Center == c0.Center);
        return false;
    }

    private static int LowerBound(double[] a, double x)
    {
        int lo = 0, hi = a.Length;
        // Returns the first index whose value is at least x, or the length when none is.
        while (lo < hi) { int m = (lo + hi) >> 1; if (a[m] < x) lo = m + 1; else hi = m; }
        return lo;
    }

    // ---------- contour extraction with half-edge stitching ----------

    private static List<ExPolygon> Loops(TriangleMesh m, double[] f, double level, IEnumerable<int> tris)
    {
        (int, int) E(int u, int v) => u < v ? (u, v) : (v, u);
        // Maps an undirected edge key to the edge where the contour leaves the same triangle,
        // along with the point where it enters on the key edge.
        var next = new Dictionary<(int, int), ((int, int) key, Vec2 pt)>();
        // Linear interpolation keeping only XY: f[a]=1, f[b]=3 at level 2 gives t=0.5, the
        // midpoint. Only edges with one end above the level reach here, so the denominator is
        // nonzero.
        Vec2 Cross(int a, int b) { double t = (level - f[a]) / (f[b] - f[a]); return Vec3.Lerp(m.Vertices[a], m.Vertices[b], t).XY; }
        foreach (int ti in tris)
        {
            var (i0, i1, i2) = m.Triangles[ti];
            bool a = f[i0] > level, b = f[i1] > level, c = f[i2] > level;
            int cs = (a ? 1 : 0) | (b ? 2 : 0) | (c ? 4 : 0);
            // Masks 0 and 7 mean all three vertices are on one side, so the level misses the
            // triangle.
            if (cs == 0 || cs == 7) continue;
            // edge pairs and which one is "above" so loops are consistently wound
            var pairs = new[] { (i0, i1, a, b), (i1, i2, b, c), (i2, i0, c, a) };
            int upA = -1, upB = -1;
            for (int k = 0; k < 3; k++)
            {
                // In triangle order, upA is the edge going from above to not-above and upB the
                // reverse. A neighbour crosses the shared edge in the opposite direction, so its
                // upA key equals this upB key and segments chain into consistently wound loops.
                if (pairs[k].Item3 && !pairs[k].Item4) upA = k;
                if (!pairs[k].Item3 && pairs[k].Item4) upB = k;
            }
            if (upA < 0 || upB < 0) continue;
            var start = E(pairs[upA].Item1, pairs[upA].Item2);
            var end = E(pairs[upB].Item1, pairs[upB].Item2);
            var pt = Cross(pairs[upA].Item1, pairs[upA].Item2);
            next[start] = (end, pt);
        }
        var loops = new List<Polygon2>();
        var seen = new HashSet<(int, int)>();
        foreach (var k0 in next.Keys)
        {
            if (seen.Contains(k0)) continue;
            var loop = new Polygon2();
            var k = k0;
            bool closed = false;
            // Bounds the walk at one more step than there are segments.
            for (int guard = 0; guard < next.Count + 1; guard++)
            {
                // Reaching a key already visited ends the walk, and the loop counts as closed only
                // if that key is the start.
                if (!seen.Add(k)) { closed = k == k0; break; }
                if (!next.TryGetValue(k, out var e)) break;
                loop.Points.Add(e.pt);
                k = e.key;
                if (k == k0) { closed = true; break; }
            }
            if (closed && loop.Points.Count >= 3) loops.Add(loop);
            else if (loop.Points.Count >= 3 && (loop.Points[0] - loop.Points[^1]).Length < 0.5) loops.Add(loop);
        }
        return loops.Count > 0 ? PolyOps.Union(loops, false) : [];
    }

    /// <summary>
    /// Edge-bisect triangles that reach the cone's outer boundary until their longest edge is at most maxLen,
    /// so the implicit-surface intersection follows finer geometry there.
    /// Single connected worklist queue with an edge->triangle adjacency map.
    /// </summary>
    public static TriangleMesh Refine(TriangleMesh src, ConicalSurface cs, double maxLen = 1.5)
    {
        var V = new List<Vec3>(src.Vertices);
        var T = new List<(int a, int b, int c)>(src.Triangles);
        // Split triangles are flagged dead instead of removed so triangle indices in the queue and
        // adjacency stay valid; only live ones are copied out.
        var alive = new List<bool>(Enumerable.Repeat(true, T.Count));
        var adj = new Dictionary<(int, int), List<int>>();
        static (int, int) E(int u, int v) => u < v ? (u, v) : (v, u);

        void Link(int t) { var (a, b, c) = T[t]; foreach (var k in new[] { E(a, b), E(b, c), E(c, a) }) { if (!adj.TryGetValue(k, out var l)) adj[k] = l = new(2); l.Add(t); } }
        void Unlink(int t) { var (a, b, c) = T[t]; foreach (var k in new[] { E(a, b), E(b, c), E(c, a) }) if (adj.TryGetValue(k, out var l)) l.Remove(t); }
        // A vertex is outside when its XY distance from the cone center exceeds R0 minus 0.5.
        bool Outside(Vec3 v) => (v.XY - cs.Center).Length > cs.R0 - 0.5;

        for (int i = 0; i < T.Count; i++) Link(i);
        var work = new Queue<int>(Enumerable.Range(0, T.Count));
        int guard = 0;
        while (work.Count > 0 && guard++ < 20_000_000)
        {
            int t = work.Dequeue(); if (!alive[t]) continue;
            var (a, b, c) = T[t];
            if (!Outside(V[a]) && !Outside(V[b]) && !Outside(V[c])) continue;
            double lab = (V[a] - V[b]).Length, lbc = (V[b] - V[c]).Length, lca = (V[c] - V[a]).Length;
            int p, q; double len;
            // Chooses the longest edge, with ties going first to ab and then to bc.
            if (lab >= lbc && lab >= lca) { p = a; q = b; len = lab; }
            else if (lbc >= lca) { p = b; q = c; len = lbc; }
            else { p = c; q = a; len = lca; }
            if (len <= maxLen) continue;
            int mid = V.Count; V.Add((V[p] + V[q]) * 0.5);
            var key = E(p, q);
            // Every triangle sharing the edge is split at the same midpoint, which keeps
            // neighbours joined; without an adjacency entry only t is split.
            List<int> nb = adj.TryGetValue(key, out var l) ? l : [t];
            // Iterates over a copy because Unlink and Link modify these adjacency lists.
            foreach (int u in nb.ToList())
            {
                if (!alive[u]) continue;
                Unlink(u); alive[u] = false;
                var (ua, ub, uc) = T[u];
                int s0, s1, o;
                if (ua == p && ub == q || ua == q && ub == p) { s0 = ua; s1 = ub; o = uc; }
                else if (ub == p && uc == q || ub == q && uc == p) { s0 = ub; s1 = uc; o = ua; }
                else { s0 = uc; s1 = ua; o = ub; }
                // Both halves keep the original vertex order and winding, and they are queued
                // again until their longest edge is at most maxLen.
                foreach (var nt in new[] { (s0, mid, o), (mid, s1, o) })
                {
                    T.Add(nt); alive.Add(true); Link(T.Count - 1); work.Enqueue(T.Count - 1);
                }
            }
        }
        var r = new TriangleMesh();
        r.Vertices.AddRange(V);
        for (int i = 0; i < T.Count; i++) if (alive[i]) r.Triangles.Add(T[i]);
        return r;
    }
}
