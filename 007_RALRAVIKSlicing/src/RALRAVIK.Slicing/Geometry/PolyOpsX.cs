using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Slicing.Geometry;

/// <summary>
/// Defensive wrappers around <see cref="PolyOps"/> so layer code never has to branch on clipper
/// corner cases (empty result vs. returned subject, null).
/// </summary>
internal static class PolyOpsX
{
    /// <summary>a ∩ b; empty input short-circuits to empty (Clipper returns the non-empty input unchanged on an empty operand, which is wrong for intersection).</summary>
    public static List<ExPolygon> Intersect(List<ExPolygon> a, List<ExPolygon> b)
        => a.Count == 0 || b.Count == 0 ? new List<ExPolygon>() : PolyOps.Intersection(a, b);

    /// <summary>a − b.</summary>
    public static List<ExPolygon> Subtract(List<ExPolygon> a, List<ExPolygon> b)
        => a.Count == 0 ? new List<ExPolygon>() : b.Count == 0 ? a : PolyOps.Difference(a, b);

    /// <summary>a ∪ b.</summary>
    public static List<ExPolygon> Union(List<ExPolygon> a, List<ExPolygon> b)
        => a.Count != 0 && b.Count != 0 ? PolyOps.Union(a, b)
         : a.Count != 0 ? PolyOps.Union(a)
         : b.Count != 0 ? PolyOps.Union(b)
         : new List<ExPolygon>();

    /// <summary>Miter offset in mm; no-op for empty input or zero distance.</summary>
    public static List<ExPolygon> Offset(List<ExPolygon> a, double d)
        => a.Count == 0 || d == 0 ? a : PolyOps.Offset(a, d);
}
