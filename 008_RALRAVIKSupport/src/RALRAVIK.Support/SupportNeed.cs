using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

/// <summary>One region the support detector wants covered, in model space.</summary>
public sealed record SupportNeed(
    string Kind,
    double AreaMm2,
    double ZMin, double ZMax,
    Vec2 Min, Vec2 Max,
    string Description);
