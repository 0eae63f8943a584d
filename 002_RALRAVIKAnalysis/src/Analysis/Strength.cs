using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

using Vec3 = RALRAVIK.Contracts.Vec3;

/// <summary>
/// Directional strength of a wall/infill assembly, with its weakest and strongest directions.
/// </summary>
public sealed record StrengthDetails(
    MaterialClass Material,
    InfillProperties Infill,
    IReadOnlyList<Vec3> Directions,
    IReadOnlyList<double> DirectionalStrengthMPa,
    Vec3 WeakestDirection,
    double WeakestStrengthMPa,
    Vec3 StrongestDirection,
    double StrongestStrengthMPa,
    SectionStiffness Bending,
    int Beads,
    IReadOnlyList<string> Notes,
    IReadOnlyList<MaterialInterface>? Interfaces = null)
{
    /// <summary>Angle of the weakest fibre direction from the build (Z) axis, degrees.</summary>
    public double WeakestPolarDeg => Math.Acos(Math.Clamp(Math.Abs(WeakestDirection.Z), 0, 1)) * 180 / Math.PI;

    /// <summary>
    /// A one-line summary of the strength extremes, in MPa to one decimal, plus the bead count.
    /// Notes, interfaces and bending are not printed.
    /// </summary>
    public override string ToString() =>
        $"{Material.Name}: weakest {WeakestStrengthMPa:F1} MPa along {Fmt.V(WeakestDirection)}, " +
        $"strongest {StrongestStrengthMPa:F1} MPa along {Fmt.V(StrongestDirection)}, {Beads} beads";
}
