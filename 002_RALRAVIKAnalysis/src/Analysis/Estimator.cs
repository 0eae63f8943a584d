/*
 * Declares immutable result records: a per-layer, per-tool and per-object report for one plate,
 * the plate name paired with its report, and project-wide totals across a list of plates.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

public sealed record EstimateReport(
    PrintEstimate Estimate,
    IReadOnlyList<double> LayerTimesS,
    double FilamentVolumeMm3,
    double FirstOrderTimeS,
    string TimeSource,
    PrintabilitySummary Printability,
    IReadOnlyList<string> Notes,
    IReadOnlyList<FilamentUse> ByTool,
    IReadOnlyList<ObjectUse> ByObject,
    ChangeSummary Changes);

public sealed record PlateEstimate(string Plate, EstimateReport Report);

/// <summary>
/// Positional records compare by value, but the list members compare by reference, so two
/// equal-looking estimates with separate list instances are unequal.
/// </summary>
public sealed record ProjectEstimate(
    IReadOnlyList<PlateEstimate> Plates,
    double TimeS,
    double LengthMm,
    double Grams,
    double Cost,
    double WasteGrams,
    int ToolChanges,
    int ColorChanges,
    int Pauses,
    IReadOnlyList<FilamentUse> ByFilament,
    IReadOnlyList<string> Notes);
