using RALRAVIK.Contracts;
using RALRAVIK.Slicing.Geometry;

namespace RALRAVIK.Slicing;

/// <summary>A region of a layer with its config overrides, ranked by Order (default 0).</summary>
public sealed record ModifierArea(string Name, ConfigSet Overrides, List<ExPolygon> Areas, double Order = 0);
