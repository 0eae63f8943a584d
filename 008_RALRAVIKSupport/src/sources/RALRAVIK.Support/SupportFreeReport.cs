/*
 * Holds an immutable support-free verdict with its strategy, three areas in mm², needs and notes.
 */
using System.Collections.Generic;

namespace RALRAVIK.Support;

/// <summary>
/// Record equality compares Needs and Notes by reference, not by their contents.
/// </summary>
public sealed record SupportFreeReport(
    bool SupportFree,
    string Strategy,
    double OverhangMm2,
    double CuredMm2,
    double NeedsSupportMm2,
    IReadOnlyList<SupportNeed> Needs,
    IReadOnlyList<string> Notes);
