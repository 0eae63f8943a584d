/*
 * Declares printability results: issues carrying severity, code, message, count and optional first
 * layer, collected in a summary with print-wide flow, geometry and timing metrics.
 */
using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

public enum IssueSeverity { Warning, Error }

/// <summary>
/// Count defaults to 1 and FirstLayer to null when the caller omits them.
/// </summary>
public sealed record PrintIssue(
    IssueSeverity Severity,
    string Code,
    string Message,
    int Count = 1,
    int? FirstLayer = null);

public sealed record PrintabilitySummary(
    bool Printable,
    IReadOnlyList<PrintIssue> Issues,
    double MaxVolumetricFlowMm3s,
    double MaxTiltDeg,
    double MaxRadiusMm,
    double MaxHeightMm,
    double MinLayerTimeS,
    int CoolingLayers,
    int Layers);
