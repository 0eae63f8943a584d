using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>A planar face of a mesh the print may rest on: its plane, area,
/// triangles and whether resting on it is stable.</summary>
public sealed record FlatFace(
    Vec3 Normal,
    double Offset,
    double Area,
    IReadOnlyList<int> Triangles,
    bool Stable,
    double StabilityMargin)
{
    public double ContactArea { get; init; }

    /// <summary>
    /// Defaults to empty, so readers never see a null outline.
    /// </summary>
    public IReadOnlyList<Vec3> Outline { get; init; } = Array.Empty<Vec3>();
}
