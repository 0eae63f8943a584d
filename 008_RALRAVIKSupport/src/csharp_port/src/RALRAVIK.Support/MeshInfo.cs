/*
 * Precomputes per-triangle normal, centroid, area and Z range from a TriangleMesh once, then
 * answers two queries: how chosen triangles group into connected pieces, and which vertices are
 * local low points on downward-facing surfaces. Vertices are merged by rounding coordinates to
 * 1e-5, giving each vertex a weld id. Components and Tails both work on weld ids, so triangles
 * that share only positions, not vertex indices, count as joined.
 */
namespace RALRAVIK.Support;

using RALRAVIK.Contracts;

/// <summary>Precomputed triangle normals/centroids/min-z for gravity tests. Welds coincident vertices
/// (stored meshes duplicate verts per triangle) for connected-component analysis.</summary>
sealed class MeshInfo
{
    public readonly TriangleMesh Mesh;
    public readonly Vec3[] N, C;
    public readonly double[] A, ZMin, ZMax;
    public readonly int[] Weld;
    public readonly int WeldCount;
    public readonly BBox3 Bounds;

    public MeshInfo(TriangleMesh m)
    {
        Mesh = m;
        int n = m.Triangles.Count;
        N = new Vec3[n];
        C = new Vec3[n];
        A = new double[n];
        ZMin = new double[n];
        ZMax = new double[n];
        for (int t = 0; t < n; t++)
        {
            (int i, int j, int k) = m.Triangles[t];
            Vec3 v0 = m.Vertices[i], v1 = m.Vertices[j], v2 = m.Vertices[k];
            Vec3 e = (v1 - v0).Cross(v2 - v0);
            double len = e.Length;
            // Degenerate triangles get a zero normal and zero area, so they add nothing to Tails'
            // normal sums.
            N[t] = len > 0 ? e / len : Vec3.Zero;
            A[t] = 0.5 * len;
            C[t] = (v0 + v1 + v2) / 3;
            ZMin[t] = Math.Min(v0.Z, Math.Min(v1.Z, v2.Z));
            ZMax[t] = Math.Max(v0.Z, Math.Max(v1.Z, v2.Z));
        }
        Weld = new int[m.Vertices.Count];
        Dictionary<(long, long, long), int> map = new();
        for (int i = 0; i < m.Vertices.Count; i++)
        {
            Vec3 p = m.Vertices[i];
            (long, long, long) key = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5), (long)Math.Round(p.Z * 1e5));
            if (!map.TryGetValue(key, out int w))
            {
                // Ids are dense, 0..WeldCount−1, in first-seen order, so they index the arrays in
                // Tails.
                w = map.Count;
                map[key] = w;
            }
            Weld[i] = w;
        }
        WeldCount = map.Count;
        Bounds = m.Bounds();
    }

    public (Vec3, Vec3, Vec3) Tri(int t)
    {
        (int i, int j, int k) = Mesh.Triangles[t];
        return (Mesh.Vertices[i], Mesh.Vertices[j], Mesh.Vertices[k]);
    }

    /// <summary>
    /// Union-find over the given triangle indices only: two triangles join when they share any
    /// welded vertex, even a single corner.
    /// </summary>
    public List<List<int>> Components(IEnumerable<int> tris)
    {
        List<int> list = tris.ToList();
        Dictionary<int, int> parent = new();
        foreach (int t in list)
            parent[t] = t;

        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Path halving: each step points x at its grandparent, shortening later lookups.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        // Maps each weld id to the first listed triangle using it; later triangles with that id
        // are unioned with it.
        Dictionary<int, int> first = new();
        foreach (int t in list)
        {
            (int a, int b, int c) = Mesh.Triangles[t];
            foreach (int v in new[] { Weld[a], Weld[b], Weld[c] })
            {
                if (first.TryGetValue(v, out int f))
                {
                    int r1 = Find(t), r2 = Find(f);
                    if (r1 != r2)
                        parent[r1] = r2;
                }
                else
                    first[v] = t;
            }
        }
        // Groups follow the order in which their first member appears in the list.
        return list.GroupBy(Find).Select(g => g.ToList()).ToList();
    }

    /// <summary>Overhang tail endpoints: welded vertices lower than all their neighbours, with a downward
    /// area-weighted normal, and still above minZ.</summary>
    public List<Vec3> Tails(double minZ)
    {
        // Every weld id starts as a tail candidate, with vw holding its position.
        Vec3[] vw = new Vec3[WeldCount];
        bool[] isTail = new bool[WeldCount];
        Vec3[] nAccum = new Vec3[WeldCount];
        for (int i = 0; i < Weld.Length; i++)
        {
            vw[Weld[i]] = Mesh.Vertices[i];
            isTail[Weld[i]] = true;
        }
        for (int t = 0; t < Mesh.Triangles.Count; t++)
        {
            (int a, int b, int c) = Mesh.Triangles[t];
            int[] wv = { Weld[a], Weld[b], Weld[c] };
            for (int i = 0; i < 3; i++)
            {
                nAccum[wv[i]] += N[t] * A[t];
                for (int j = 0; j < 3; j++)
                    if (i != j && vw[wv[j]].Z <= vw[wv[i]].Z + 1e-6)
                        isTail[wv[i]] = false;
            }
        }
        List<Vec3> r = new();
        for (int i = 0; i < WeldCount; i++)
            if (isTail[i] && vw[i].Z > minZ + 0.05 && nAccum[i].Z < -0.1 * nAccum[i].Length)
                r.Add(vw[i]);
        return r;
    }
}
