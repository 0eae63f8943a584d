namespace RALRAVIK.Contracts;

/// <summary>One region of a layer after volume compositing, with optional<br/>
/// config overrides for just that area of the layer.</summary>
public sealed class SliceRegion
{
    public RegionKind Kind { get; set; }
    /// <summary>
    /// Null means this region adds no overrides of its own.
    /// </summary>
    public ConfigSet? Overrides { get; set; }
    public List<ExPolygon> Areas { get; } = new();
    /// <summary>Geometry metrics of the parametric surface at this region.</summary>
    public IReadOnlyDictionary<string, double>? Metrics { get; set; }
}

/// <summary>Per-object sliced layer on one surface.</summary>
public sealed class LayerSlice
{
    /// <summary>
    /// required: the compiler rejects an initializer that leaves Surface unset.
    /// </summary>
    public required ILayerSurface Surface { get; init; }
    public Guid ObjectId { get; init; }
    public List<ExPolygon> Islands { get; } = new();
    public List<SliceRegion> Regions { get; } = new();
    /// <summary>Support material areas.</summary>
    public List<ExPolygon> SupportAreas { get; } = new();
    public List<ExtrusionPath> SupportPaths { get; } = new();
    /// <summary>Areas where support is forced.</summary>
    public List<ExPolygon> SupportEnforcers { get; } = new();
    public List<ExPolygon> SupportBlockers { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Seam hints are 2D points, each with its own normal.
    /// </summary>
    public List<(Vec2 Position, Vec2 Normal)> SeamEnforced { get; } = new();
    public List<(Vec2 Position, Vec2 Normal)> SeamBlocked { get; } = new();
}
