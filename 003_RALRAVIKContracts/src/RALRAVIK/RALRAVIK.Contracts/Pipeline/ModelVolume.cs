using System.Text.Json.Serialization;

namespace RALRAVIK.Contracts;

/// <summary>One part inside an object: kind, extruder, mesh, transform,<br/>
/// per-volume config overrides and paint data.</summary>
public sealed class ModelVolume
{
    public string Name { get; set; } = "";
    public VolumeKind Kind { get; set; }
    public int Extruder { get; set; } = 0;               // 0 = none/default; 1-based
    public TriangleMesh Mesh { get; set; } = new();
    /// <summary>
    /// Identity builds a new instance on each access, so no two volumes share one mutable matrix.
    /// </summary>
    public Transform3 Transform { get; set; } = Transform3.Identity;
    public ConfigSet Overrides { get; } = new("volume");
    /// <summary>Paint layer name -> per-triangle state bytes.</summary>
    public Dictionary<string, byte[]> Paint { get; } = new(StringComparer.Ordinal);
}

/// <summary>An object: geometry container plus object-level config.</summary>
public sealed class ModelObject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public int Extruder { get; set; } = 0;
    public List<ModelVolume> Volumes { get; } = new();
    public Transform3 Transform { get; set; } = Transform3.Identity;
    public ConfigSet Overrides { get; } = new("object");
    /// <summary>
    /// No sorting or overlap checks are done on these ranges here.
    /// </summary>
    public List<(double Low, double High, ConfigSet S)> LayerRangeOverrides { get; } = new();
    public bool Printable { get; set; } = true;
    public List<LayerEvent> LayerEvents { get; } = new();

    /// <summary>All 'Model'-kind volumes composed in world space (mirrored<br/>
    /// transforms flip winding).</summary>
    public TriangleMesh WorldMesh()
    {
        var r = new TriangleMesh();
        // Other volume kinds add no geometry to the world mesh.
        foreach (ModelVolume v in Volumes.Where(v => v.Kind == VolumeKind.Model))
        {
            // The volume transform is applied first, then the object transform.
            Transform3 t = Transform * v.Transform;
            // Indices are shifted past the vertices already added. Example: after an 8-vertex
            // volume, (0,1,2) becomes (8,9,10).
            int baseVert = r.Vertices.Count;
            foreach (Vec3 p in v.Mesh.Vertices)
                r.Vertices.Add(t.Apply(p));
            // Swapping b and c restores outward-facing winding after a mirror.
            bool mirror = t.Mirrors;
            foreach ((int a, int b, int c) in v.Mesh.Triangles)
                r.Triangles.Add(mirror
                    ? (a + baseVert, c + baseVert, b + baseVert)
                    : (a + baseVert, b + baseVert, c + baseVert));
        }
        return r;
    }
}
