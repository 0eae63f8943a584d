using System.Windows.Media;
using RALRAVIK.Contracts;

namespace RALRAVIK.Viewer.Rendering;

/// <summary>One legend swatch + label, optionally tied to a <see cref="PathRole"/>.</summary>
public sealed record LegendEntry(Color Color, string Label, PathRole? Role = null);
