using System.Runtime.CompilerServices;
using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Engine;

/// <summary>
/// Structure-of-arrays triangle mesh in world space. Section math is dominated by per-vertex Z and
/// map-coordinate work, so vertices are stored planar-by-plane rather than as a list of structs.
/// </summary>
internal sealed class MeshData
{
    public double[] X = [], Y = [], Z = [];
    public int[] T = [];
    public int NV, NT;

    /// <summary>Triangle -> index of the part it came from (for per-tag slicing later).</summary>
    public int[] Src = [];

    public Vec3 P(int i) => new(X[i], Y[i], Z[i]);

    /// <summary>
    /// Concatenate triangle soups. Vertices are welded over the combined set: imported meshes share
    /// corners across triangles heavily, and an unwelded soup defeats both loop chaining and the
    /// neighbour search the mapped slicer would otherwise need.
    /// </summary>
    public static MeshData FromParts(IReadOnlyList<(TriangleMesh Mesh, Transform3 Xf)> parts)
    {
        int nv = 0, nt = 0;
        // These are upper bounds. Degenerate triangles are dropped below and the arrays trimmed.
        foreach (var (m, _) in parts) { nv += m.Vertices.Count; nt += m.Triangles.Count; }

        var r = new MeshData { X = new double[nv], Y = new double[nv], Z = new double[nv] };
        var T = new int[nt * 3];
        var src = new int[nt];
        int v = 0, ti = 0, s = 0;
        foreach (var (m, xf) in parts)
        {
            var vs = m.Vertices;
            bool id = IsIdentity(xf);
            for (int i = 0; i < vs.Count; i++)
            {
                var p = id ? vs[i] : xf.Apply(vs[i]);
                r.X[v + i] = p.X;
                r.Y[v + i] = p.Y;
                r.Z[v + i] = p.Z;
            }
            // A mirroring transform reverses winding, so b and c are swapped to keep faces
            // oriented as in the source.
            bool flip = Determinant(xf) < 0;
            foreach (var (a, b, c) in m.Triangles)
            {
                // gs counts every input triangle across all parts, skipped degenerate ones
                // included, so Src keeps each triangle's position in the combined input.
                int gs = s++;
                if (a == b || b == c || a == c) continue;
                src[ti / 3] = gs;
                T[ti++] = a + v;
                T[ti++] = flip ? c + v : b + v;
                T[ti++] = flip ? b + v : c + v;
            }
            v += vs.Count;
        }
        r.NV = nv;
        r.NT = ti / 3;
        r.T = ti == T.Length ? T : T[..ti];
        r.Src = r.NT == nt ? src : src[..r.NT];
        // A soup has three vertices per triangle, while a shared-vertex closed mesh has about half
        // as many. For example, 100 soup triangles give 300 vertices, which is ≥ 250, so welding
        // runs.
        if (r.NT > 0 && r.NV >= 2.5 * r.NT) r.Weld();
        return r;
    }

    public static MeshData FromMesh(TriangleMesh m, Transform3? xf = null)
        => FromParts([(m, xf ?? Transform3.Identity)]);

    /// <summary>All sliceable volumes of an object in object space, already baked by its object transform.</summary>
    public static MeshData FromVolumes(ModelObject obj, Func<ModelVolume, bool> pick)
        => FromParts([.. obj.Volumes.Where(pick).Select(v => (v.Mesh, obj.Transform * v.Transform))]);

    static bool IsIdentity(Transform3 t)
    {
        // Indices 0, 5, 10 and 15 are the diagonal of the 4×4 matrix.
        for (int i = 0; i < 16; i++) if (t.M[i] != (i % 5 == 0 ? 1 : 0)) return false;
        return true;
    }

    static double Determinant(Transform3 t)
    {
        var m = t.M;
        // This is the determinant of the upper-left 3×3 only; translation does not affect
        // handedness.
        return m[0] * (m[5] * m[10] - m[6] * m[9])
             - m[1] * (m[4] * m[10] - m[6] * m[8])
             + m[2] * (m[4] * m[9] - m[5] * m[8]);
    }

    /// <summary>
    /// Merge bit-identical vertices and drop the triangles that this makes degenerate. STL stores every
    /// corner three times and many 3MFs duplicate across parts; without this the neighbour graph the
    /// mapped slicer relies on is mostly made of triangles with no attached neighbours.
    /// </summary>
    void Weld()
    {
        // Keys are exact coordinates: only identical values merge, and near-coincident vertices
        // stay separate.
        var idx = new Dictionary<(double, double, double), int>(NV);
        var map = new int[NV];
        var nx = new List<double>(); var ny = new List<double>(); var nz = new List<double>();
        for (int i = 0; i < NV; i++)
        {
            var k = (X[i], Y[i], Z[i]);
            if (!idx.TryGetValue(k, out int j))
            {
                j = nx.Count;
                idx[k] = j;
                nx.Add(X[i]); ny.Add(Y[i]); nz.Add(Z[i]);
            }
            map[i] = j;
        }
        var nT = new List<int>(NT * 3);
        var nS = new List<int>(NT);
        for (int t = 0; t < NT; t++)
        {
            int a = map[T[3 * t]], b = map[T[3 * t + 1]], c = map[T[3 * t + 2]];
            if (a == b || b == c || a == c) continue;
            nT.Add(a); nT.Add(b); nT.Add(c);
            nS.Add(Src[t]);
        }
        X = nx.ToArray(); Y = ny.ToArray(); Z = nz.ToArray();
        NV = X.Length;
        T = nT.ToArray();
        NT = T.Length / 3;
        Src = nS.ToArray();
    }

    public BBox3 Bounds()
    {
        var b = BBox3.Empty;
        for (int i = 0; i < NV; i++) b = b.Include(P(i));
        return b;
    }

    /// <summary>Unit normal of triangle <paramref name="t"/>.</summary>
    public Vec3 Normal(int t)
    {
        var a = P(T[3 * t]);
        var n = (P(T[3 * t + 1]) - a).Cross(P(T[3 * t + 2]) - a);
        return n.Normalized();
    }

    public double Area(int t)
    {
        var a = P(T[3 * t]);
        var n = (P(T[3 * t + 1]) - a).Cross(P(T[3 * t + 2]) - a);
        return 0.5 * n.Length;
    }
}
