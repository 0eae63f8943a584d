using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>Synthesized structure for one Z height.</summary>
public sealed class SupportLayer
{
    public int Index { get; init; }
    public double Z { get; init; }
    public double Height { get; internal set; }
    /// <summary>Printed slice index this layer belongs to; -1 when not assigned.</summary>
    public int SliceIndex { get; set; } = -1;
    public List<ExPolygon> Base { get; } = new();            // thick island first layer
    public List<ExPolygon> Transition { get; } = new();      // ramp between base and body
    public List<ExPolygon> TopInterface { get; } = new();    // dense layers touching the part roof
    public List<ExPolygon> BottomInterface { get; } = new(); // dense bed layers
    public List<ExtrusionPath> Paths { get; } = new();       // generated body + interfaces
    public List<ExPolygon> IronArea { get; } = new();        // top surfaces getting ironing
    public List<List<Vec2>> LightningLines { get; } = new(); // sparse lightning pattern for this layer
    public int Merged { get; internal set; } = 1;            // membership count
    /// <summary>
    /// Only the four polygon groups; Paths, IronArea and LightningLines are left out. The union
    /// counts overlaps once.
    /// </summary>
    public List<ExPolygon> All() => PolyOps.Union(Base.Concat(Transition).Concat(TopInterface).Concat(BottomInterface));
    /// <summary>
    /// Recomputes the union on every call.
    /// </summary>
    public double Area() => PolyOps.Area(All());
}

/// <summary>One tree branch: polyline of nodes with radii, how it ended,
/// the branch it merged into, and where it was dropped.</summary>
public sealed class TreeBranch
{
    public List<(Vec3 P, double Radius)> Nodes { get; } = new();
    public BranchEnd End { get; set; }
    /// <summary>
    /// -1 means this branch did not merge.
    /// </summary>
    public int MergedInto { get; set; } = -1;
    /// <summary>
    /// Null when the branch was not dropped.
    /// </summary>
    public Vec3? DroppedAt { get; set; }
}

/// <summary>Everything the engine returns to the host.</summary>
public sealed class SupportResult
{
    public SupportKind Kind { get; init; }
    /// <summary>
    /// Required: must be given in the object initializer.
    /// </summary>
    public required OverhangAnalysis Analysis { get; init; }
    public List<SupportLayer> Layers { get; } = new();
    public List<TreeBranch> Branches { get; } = new();
    public List<string> Notes { get; } = new();
    /// <summary>Wall-clock per stage (ms).</summary>
    public Dictionary<string, double> TimingsMs { get; } = new();
    public int SupportTool { get; internal set; }
    public int InterfaceTool { get; internal set; }
    /// <summary>
    /// Enumerated afresh on each access; TotalVolumeMm3 walks every path again.
    /// </summary>
    public IEnumerable<ExtrusionPath> AllPaths => Layers.SelectMany(l => l.Paths);
    public double TotalVolumeMm3 => AllPaths.Sum(p => p.Volume());
}
