using System.Collections.Generic;

namespace RALRAVIK.Slicing;

/// <summary>
/// Everything the engine may know about a sliced <see cref="RALRAVIK.Contracts.SliceRegion"/>
/// beyond the wire model: the support facts the slicer publishes per region.
/// </summary>
/// <remarks>
/// Lives in the metric bag (see <see cref="RALRAVIK.Contracts.SliceRegion.Metrics"/>);
/// typed access goes through <see cref="SliceAnnotations.Info"/>.
/// </remarks>
public sealed class RegionInfo
{
    /// <summary>Wire key: fraction (0..1) of the region area unsupported by the
    /// layer below.</summary>
    public const string KeyUnsupported = "unsupported_fraction";
    /// <summary>Wire key: overhang angle (degrees) of the unsupported part.</summary>
    public const string KeyAngle = "overhang_angle";
    /// <summary>Wire key: fraction (0..1) of the region anchored to material
    /// on the layer below.</summary>
    public const string KeyAnchored = "anchored_fraction";
    /// <summary>Wire key: anchors placed inside the region.</summary>
    public const string KeyAnchors = "anchors";

    /// <summary>Fraction (0..1) of the region area unsupported by the layer below.</summary>
    public double UnsupportedFraction { get; set; }
    /// <summary>Overhang angle (degrees) of the unsupported part.</summary>
    public double OverhangAngleDeg { get; set; }
    /// <summary>Fraction (0..1) of the region anchored to material on the
    /// layer below.</summary>
    public double AnchoredFraction { get; set; }
    /// <summary>Anchors placed inside the region.</summary>
    public int Anchors { get; set; }

    /// <summary>The metric-bag view the slicer publishes.</summary>
    public IReadOnlyDictionary<string, double> ToMetrics() =>
        new Dictionary<string, double>
        {
            [KeyUnsupported] = UnsupportedFraction,
            [KeyAngle] = OverhangAngleDeg,
            [KeyAnchored] = AnchoredFraction,
            [KeyAnchors] = Anchors,
        };

    /// <summary>Reads the view back out of a metric bag; null when there is
    /// no metric bag.</summary>
    public static RegionInfo? FromMetrics(IReadOnlyDictionary<string, double>? m) =>
        m is null ? null : new RegionInfo
        {
            UnsupportedFraction = m.TryGetValue(KeyUnsupported, out var u) ? u : 0,
            OverhangAngleDeg = m.TryGetValue(KeyAngle, out var a) ? a : 0,
            AnchoredFraction = m.TryGetValue(KeyAnchored, out var n) ? n : 0,
            Anchors = m.TryGetValue(KeyAnchors, out var c) ? System.Math.Round(c) is var r ? (int)r : 0 : 0,
        };
}
