using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

public enum ThinFeatureKind { Bridge, FreeWire }

/// <summary>A thin feature: its kind, size, area, centroid and triangles.</summary>
public sealed record ThinFeature(
    ThinFeatureKind Kind,
    double SizeMm,
    double AreaMm2,
    Vec3 Centroid,
    IReadOnlyList<int> Triangles)
{
    public override string ToString() =>
        $"{Kind} {SizeMm:F3} mm, {AreaMm2:F1} mm2 at {Fmt.V(Centroid)}, {Triangles.Count} faces";
}
