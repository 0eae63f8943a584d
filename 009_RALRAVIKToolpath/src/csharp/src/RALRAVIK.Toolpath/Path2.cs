// Planned 2D print paths and the per-island work bundles; Z lift happens after
// planning (see Lift).
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

/// <summary>In-flight 2D print path: points plus the role/width/height/speed/flow
/// block; Z lift happens after planning.</summary>
internal sealed class Path2
{
    public List<Vec2> Pts = new();
    public PathRole Role;
    public bool Closed;
    public double Width;
    public double Height;
    public double Speed;
    /// <summary>Per-vertex width; null ⇒ the constant Width.</summary>
    public List<double>? W;
    /// <summary>
    /// Lift keeps this only for travel paths; for other roles the retraction is dropped.
    /// </summary>
    public bool Retract; // set by path planning for travels needing a retraction
    public double Flow = 1.0;
    /// <summary>Fan %, null when unfanned.</summary>
    public double? Fan;
    /// <summary>Island index; -1 when none.</summary>
    public int Island = -1;
    /// <summary>Pre-planned path returned verbatim by ToPaths instead of lifting Pts.</summary>
    public ExtrusionPath? Passthrough;
    /// <summary>Sink the lifted path along the nozzle axis by a ramp over its
    /// length.</summary>
    public bool SpiralRamp;
    /// <summary>Spiral sink ramp range: the ramp runs over the path length from
    /// RampStart to RampEnd.</summary>
    public double RampStart;
    /// <summary>
    /// With the defaults 0 and 1 the sink goes from the full Height at the start to none at the
    /// end.
    /// </summary>
    public double RampEnd = 1.0;
    /// <summary>Object index; -1 = global.</summary>
    public int Obj = -1;
    /// <summary>Perimeter loop carried with the path; null when none.</summary>
    public LoopInfo? LoopEnd;
    /// <summary>Tool this path prints with.</summary>
    public int Tool;

    /// <summary>
    /// A closed path ends where it started, so End is the first point.
    /// </summary>
    public Vec2 Start => Pts[0];
    public Vec2 End => Closed ? Pts[0] : Pts[^1];
    public double Length() => Geo.Length(Pts, Closed);
    /// <summary>Shallow value copy sharing the point list by reference.</summary>
    public Path2 CloneShallow() => (Path2)MemberwiseClone();

    public void Reverse()
    {
        Pts.Reverse();
        // Widths are reversed with the points so each width stays on its own vertex.
        W?.Reverse();
    }
}

/// <summary>A perimeter run: its ring, external flag, nominal width, and the side
/// of travel on which printed material lies.</summary>
internal sealed class LoopInfo
{
    public required List<Vec2> Ring;
    public bool External;
    public double Width;
    public bool MaterialLeft = true;
}

/// <summary>An island's planned boundary wall: a closed perimeter loop with its
/// nesting depth, hole flag and heights.</summary>
internal sealed class WallLoop
{
    public List<Vec2> Pts = new();
    /// <summary>Per-vertex width; null for constant-width loops.</summary>
    public List<double>? W;
    public int Depth;
    public int Group = -1;
    public bool IsHole;
    public double Width;
    public int SeamIndex = -1;
    /// <summary>Per-edge (Pts[i]→Pts[(i+1)%n]) wall-speed bin.</summary>
    public int[]? EdgeBin;
    public const int CurlFlag = 8;
    /// <summary>The wall's most-overhung edge.</summary>
    public double MaxOverhang;
    /// <summary>A small wall.</summary>
    public bool Small;
    /// <summary>Fuzzy skin applied.</summary>
    public bool Fuzzed;
    /// <summary>Per-vertex angles; null when unset.</summary>
    public double[]? Angles;
    /// <summary>Wall print speed.</summary>
    public double Speed;
    /// <summary>Layer height.</summary>
    public double Height;
    public bool MaterialLeft = true;
    public double Flow = 1.0;
}

/// <summary>Cross-stage bundle for one island: walls, fills and chunks read by the
/// later stages.</summary>
internal sealed class IslandWork
{
    public required ExPolygon Island;     // shell + holes
    public int Index;
    public int Tool;
    public double CombinedHeight;
    public Box2 Bounds;
    public bool RandomStart;
    // Wall bundles.
    public List<WallLoop> Loops = new();
    public List<ThickPolyline> ThinWalls = new();
    public List<ThickPolyline> GapFill = new();
    public List<ExPolygon> FillBoundary = new();
    // Fill bundles.
    /// <summary>Overhang arc lines.</summary>
    public List<List<Vec2>> OverhangArcs = new();
    /// <summary>Finished beads for the wall printer.</summary>
    public List<WallBead> Beads = new();
    public Dictionary<FillKind, List<ExPolygon>> Fill = new();
    public double LayerTime;
    /// <summary>The shell's combined sparse-fill area.</summary>
    public List<ExPolygon> SparseCombined = new();
    /// <summary>Sparse-fill zones.</summary>
    public List<List<ExPolygon>> SparseZones = new();
    public List<Chunk> FillChunks = new();
    public List<Chunk> GapChunks = new();
    public List<Chunk> ThinChunks = new();
    public List<Chunk> IroningChunks = new();
    /// <summary>External top skin areas.</summary>
    public List<ExPolygon> SkinAreas = new();
}
