using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// <summary>Per-object work state of one toolpath run: its layers in surface order, its settings and
/// what the emitter carries from layer to layer.</summary>
internal sealed class ObjectJob
{
    public required List<LayerJob> Layers { get; init; }
    public required ToolpathSettings S { get; init; }
    public required ConfigSet Config { get; init; }
    public int Index { get; init; }
    public int PlateIndex { get; set; }
    public bool Classified { get; set; }
    public double AlignAngle { get; set; }
    public Vec2 Center { get; set; }
    public List<string> Warnings { get; } = new();
    public List<Vec2>? PrevSeams { get; set; }
    public bool SpiralStarted { get; set; }
    public Vec2? SpiralPrevEnd { get; set; }
    public List<Vec2>? SpiralPrevLoop { get; set; }

    private readonly Dictionary<ConfigSet, ToolpathSettings> _regions = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Vec2, double> _cuts = new();

    /// <summary>The settings of a region: the object's config with the region's overrides on top.</summary>
    public ToolpathSettings For(ConfigSet? overrides)
    {
        if (overrides is null) return S;
        lock (_regions)
        {
            if (!_regions.TryGetValue(overrides, out var s))
                _regions[overrides] = s = ToolpathSettings.From(ConfigSet.Merge(Config, overrides));
            return s;
        }
    }

    /// <summary>The development cut angle about a cone axis, one per axis for the whole object: the
    /// widest free direction of its footprint over all layers.</summary>
    public double ThetaCut(Vec2 axis)
    {
        lock (_cuts)
        {
            if (!_cuts.TryGetValue(axis, out double t))
                _cuts[axis] = t = Development.ChooseCut(axis, PolyOps.Union(Layers.SelectMany(l => l.Slice.Islands)));
            return t;
        }
    }
}

/// <summary>Per-layer work state: the slice, its walls and fills per island and the cross-layer
/// results (combined sparse, zones, lightning trees).</summary>
internal sealed class LayerJob
{
    public required LayerSlice Slice { get; init; }
    public ILayerSurface Surface => Slice.Surface;
    public int Idx { get; init; }
    public double H { get; init; }
    public bool First { get; init; }
    public bool Planar { get; init; }
    public bool Spiral { get; set; }
    public bool Tilted { get; set; }
    public bool CHold { get; set; }
    public double MaxTiltDeg { get; set; }
    public double Z { get; set; }
    public SurfaceMetric? Metric { get; set; }
    public MOps Ops { get; set; } = MOps.Plain;
    public Development? Dev { get; set; }
    public List<IslandWork> Islands { get; } = new();
    public List<ExPolygon> SparseAll { get; set; } = new();
    public List<ExPolygon> NonSparseAll { get; set; } = new();
    public List<List<ExPolygon>> Zones { get; set; } = new();
    public List<List<Vec2>>? Lightning { get; set; }
    public List<Chunk> SupportChunks { get; } = new();
    public List<Vec2> SeamsOut { get; } = new();
    public List<Vec2>? SpiralLoop { get; set; }
    public int SpiralIsland { get; set; } = -1;

    private (SegmentGrid? Enforced, SegmentGrid? Blocked)? _seamPaint;
    /// <summary>The slice's painted seam enforcers and blockers, read on first use.</summary>
    public (SegmentGrid? Enforced, SegmentGrid? Blocked) SeamPaint => _seamPaint ??= global::RALRAVIK.Toolpath.SeamPaint.Read(Slice);
}
