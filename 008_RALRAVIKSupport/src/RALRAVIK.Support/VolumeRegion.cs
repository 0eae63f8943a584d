using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>
/// Occupancy of support-blocker and support-enforcer volumes, represented as
/// per-layer XY footprints of their intersection with the build. A point is
/// tested against the footprints of its own layer and both neighbours.
/// Mesh-form volumes fall back to per-sample BVH containment.
/// </summary>
internal sealed class VolumeRegion
{
    private readonly SurfaceLocator? _loc;
    private readonly List<ExPolygon>[]? _cuts;
    private readonly List<MeshBvh> _meshes = new();

    public bool Any { get; }

    private VolumeRegion(IEnumerable<TriangleMesh> meshes)
    {
        // Meshes with no triangles are skipped, so Any is false when all of them are empty.
        foreach (var m in meshes.Where(m => m.Triangles.Count > 0)) _meshes.Add(new MeshBvh(m, 4));
        Any = _meshes.Count > 0;
    }

    private VolumeRegion(SurfaceLocator loc, List<ExPolygon>[] cuts)
    { _loc = loc; _cuts = cuts; Any = cuts.Any(c => c.Count > 0); }

    public static VolumeRegion FromMeshes(IEnumerable<TriangleMesh> meshes)
        => new(meshes ?? Array.Empty<TriangleMesh>());

    public static VolumeRegion? FromSlices(IReadOnlyList<LayerSlice> layers, Func<LayerSlice, List<ExPolygon>> pick)
    {
        // Returns null when no layer yields any footprint.
        if (!layers.Any(l => pick(l).Count > 0)) return null;
        // One entry per distinct surface, ordered by surface index so the
        // locator's ladder is ascending.
        var groups = layers.GroupBy(l => l.Surface).OrderBy(g => g.Key.Index).ToList();
        var loc = new SurfaceLocator(new LayerPlan(groups.Select(g => g.Key).ToList(), "slices", Array.Empty<string>()));
        // Each cuts entry lines up with the locator's surface order, so _loc[j] and _cuts[j] refer
        // to the same surface.
        return new VolumeRegion(loc, groups.Select(g => g.SelectMany(pick).ToList()).ToArray());
    }

    public bool Contains(Vec3 p)
    {
        if (!Any) return false;
        if (_cuts is null) return _meshes.Any(m => m.IsInside(p));
        int k = _loc!.Locate(p);
        // Points the locator cannot place count as outside.
        if (k < 0) return false;
        // Testing the layers just above and below catches points near a layer boundary. The range
        // is clamped at both ends of the ladder.
        for (int j = Math.Max(0, k - 1); j <= Math.Min(_cuts.Length - 1, k + 1); j++)
            if (_cuts[j].Count > 0 && Geo2.Inside(_cuts[j], _loc[j].ToUV(p))) return true;
        return false;
    }
}
