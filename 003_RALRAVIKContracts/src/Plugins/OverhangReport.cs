using System.Collections.Generic;

namespace RALRAVIK.Contracts;
/// Overhang analysis output of ISupportGenerator.
public sealed record OverhangReport(
    double OverhangAreaMm2,
    double CuredByStrategyMm2,
    double NeedsSupportMm2,
    IReadOnlyList<int> TrianglesNeedingSupport,
    IReadOnlyList<string> Notes,
    IReadOnlyList<byte>? TriangleClass = null);
