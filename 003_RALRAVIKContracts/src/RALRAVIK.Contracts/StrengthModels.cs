using System.Text.Json.Serialization;
namespace RALRAVIK.Contracts;
/// <summary>
/// Holds strength results, with the direction fields optional and the weakest strength defaulting
/// to zero.
/// </summary>
public record StrengthReport(double[] DirectionalStrengthMPa, double EffectiveInfillModulusMPa,
    double WeakestLoadDirectionDeg, IReadOnlyList<string> Notes,
    IReadOnlyList<Vec3>? Directions = null, Vec3? WeakestLoadDirection = null, double WeakestStrengthMPa = 0);
