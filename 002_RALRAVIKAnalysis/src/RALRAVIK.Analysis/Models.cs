/*
 * Immutable records carrying analysis results: filament use per tool, time and material per
 * object, and change counts with waste totals. Only FilamentUse computes anything itself.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

public sealed record FilamentUse(
    int Tool,
    string Filament,
    string Type,
    double DiameterMm,
    double DensityGcm3,
    double CostPerKg,
    double PrintedMm3,
    double TowerMm3,
    double PurgeMm3,
    double TotalMm3,
    double LengthMm,
    double Grams,
    double Cost,
    double TimeS)
{
    /// <summary>
    /// Splits the tool's grams by the tower and purge share of its total volume. For example, 10 g
    /// with 20 + 30 of 500 mm³ gives 1 g. A non-positive total returns 0 and so avoids dividing by
    /// zero.
    /// </summary>
    public double WasteGrams => TotalMm3 > 0
        ? Grams * (TowerMm3 + PurgeMm3) / TotalMm3
        : 0;
}

public sealed record ObjectUse(int ObjectIndex, string Name, double TimeS, double VolumeMm3, double Grams, double Cost);

public sealed record ChangeSummary(
    int ToolChanges,
    int ColorChanges,
    int Pauses,
    double ToolChangeTimeS,
    double ColorChangeTimeS,
    double PauseTimeS,
    double TowerMm3,
    double PurgeMm3,
    double PrimeMm3,
    double WasteGrams,
    double WasteCost,
    string PurgeSource);
