/*
 * Stores a mesh as a vertex list plus triangles of indices into it, with no range checks on the
 * indices. Bounds, Normal and Area only read the mesh, while Transformed builds a new mesh and
 * leaves this one unchanged.
 */
namespace RALRAVIK.Contracts;

/// <summary>Shared triangle-mesh representation at the pipeline boundaries;<br/>
/// a plain indexed vertices+triangles store.</summary>
public sealed class TriangleMesh
{
    public List<Vec3> Vertices { get; } = new();
    public List<(int A, int B, int C)> Triangles { get; } = new();

    /// <summary>Bounding box of the vertices.</summary>
    public BBox3 Bounds()
    {
        // Starting from the inverted Empty box lets the first vertex set both corners; a mesh with
        // no vertices returns Empty.
        var b = BBox3.Empty;
        foreach (Vec3 v in Vertices)
            b = b.Include(v);
        return b;
    }

    public Vec3 Normal(int t)
    {
        (int a, int b, int c) = Triangles[t];
        return (Vertices[b] - Vertices[a]).Cross(Vertices[c] - Vertices[a]).Normalized();
    }

    public double Area(int t)
    {
        (int a, int b, int c) = Triangles[t];
        // Half the length of the edge cross product; (0,0,0), (1,0,0), (0,1,0) gives 0.5.
        return 0.5 * ((Vertices[b] - Vertices[a]).Cross(Vertices[c] - Vertices[a])).Length;
    }

    /// <summary>Mirroring transforms flip winding.</summary>
    public TriangleMesh Transformed(Transform3 t)
    {
        var r = new TriangleMesh();
        foreach (Vec3 v in Vertices)
            r.Vertices.Add(t.Apply(v));
        // Swapping b and c restores the facing that the mirror reversed.
        if (t.Mirrors)
            foreach ((int a, int b, int c) in Triangles)
                r.Triangles.Add((a, c, b));
        else
            r.Triangles.AddRange(Triangles);
        return r;
    }
}
