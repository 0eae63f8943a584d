using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
///     Splitting a mesh into its connected shells. PrusaSlicer's "make each shell its own
///     part": a scan or AI output frequently arrives as several disjoint lumps — one
///     object — and leaving them joined is both the wrong part count for the planner and
///     the reason arrange and support placement treat them as one.
/// </summary>
public static class MeshSplit
{
    /// <summary>
    ///     The shells of <paramref name="mesh"/> as separate meshes, largest first so the
    ///     real part is <c>[0]</c>. Only the geometry is kept.
    /// </summary>
    public static List<TriangleMesh> SplitShells(TriangleMesh mesh, bool joinNonManifold = true)
    {
        var top = new MeshTopology(mesh);
        // comp gives each triangle a shell index from 0 to n − 1. An empty mesh yields no shells
        // and an empty list.
        var comp = top.Components(out int n, joinNonManifold);
        var members = new List<int>[n];
        for (int i = 0; i < n; i++) members[i] = new List<int>();
        for (int t = 0; t < comp.Length; t++) members[comp[t]].Add(t);
        // Shells are ranked by triangle count rather than size, and the stable sort keeps
        // component order when counts tie.
        return members
            .OrderByDescending(l => l.Count)
            .Select(l => MeshMath.Subset(mesh, l))
            .ToList();
    }

    /// <summary>
    ///     An object's part meshes baked into world space and split into shells. The world
    ///     bake is what keeps two shells a model's transform had stacked side by side apart
    ///     again.
    /// </summary>
    public static List<ModelObject> SplitObject(ModelObject obj)
    {
        var result = new List<ModelObject>();
        var merged = new TriangleMesh();
        // Only Part volumes are merged, so volumes of any other kind are absent from the pieces.
        foreach (var v in obj.Volumes.Where(v => v.Kind == VolumeKind.Part))
            MeshMath.Append(merged, v.Mesh, v.Transform);
        int k = 0;
        foreach (var shell in SplitShells(merged))
        {
            // Pieces are numbered from 1 in shell order. The meshes already carry the volume
            // transforms, and each piece also gets its own copy of the object transform.
            var piece = new ModelObject { Name = $"{obj.Name}_{++k}", SourcePath = obj.SourcePath,
                                          Transform = obj.Transform.Clone() };
            piece.Volumes.Add(new ModelVolume { Name = piece.Name, Mesh = shell });
            result.Add(piece);
        }
        return result;
    }
}
