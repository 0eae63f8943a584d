/*
 * Bundles the per-triangle results of an overhang analysis, each array indexed by mesh triangle,
 * together with the grouped regions and the report. AreaOf totals the triangle areas of one class.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

/// <inheritdoc cref="OverhangAnalyser.Analyse()"/>
public sealed class OverhangAnalysis
{
    public required OverhangReport Report { get; init; }
    public required OverhangClass[] Classes { get; init; }              // for each mesh triangle
    public required float[] GravitySlopeDeg { get; init; }
    public required float[] LocalSlopeDeg { get; init; }
    public required bool[] Enforced { get; init; }
    public required List<OverhangRegion> Regions { get; init; }
    public required bool[] SealedCavity { get; init; }
    public required List<Vec3> Tails { get; init; }
    public double ThresholdDeg { get; init; }
    public string Strategy { get; init; } = "";

    /// <summary>The total area of all the faces in one class.</summary>
    public double AreaOf(OverhangClass c)
    {
        double s = 0;
        // Walks Classes.Length entries and indexes TriangleArea with each one, so TriangleArea
        // must be at least as long as Classes.
        for (int t = 0; t < Classes.Length; t++) if (Classes[t] == c) s += TriangleArea[t];
        return s;
    }
    public required double[] TriangleArea { get; init; }
}
