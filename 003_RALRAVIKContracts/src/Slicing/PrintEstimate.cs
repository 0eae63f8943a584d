/*
 * Bundles a print's totals with time per path role, plus optional per-layer times and notes.
 */
using System.Collections.Generic;

namespace RALRAVIK.Contracts;
/// <summary>
/// LayerTimesS and Notes may be null when the producer omits them, so check before use.
/// </summary>
public sealed record PrintEstimate(
    double TimeS, double FilamentMm, double FilamentG, double Cost,
    IReadOnlyDictionary<PathRole, double> TimeByRole,
    IReadOnlyList<double>? LayerTimesS = null,
    IReadOnlyList<string>? Notes = null);
