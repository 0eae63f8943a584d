using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Toolpath.Geometry;

// Buffering of tool paths into cut regions, delegated to RALRAVIK.Core.Polygons.PolyOps.
internal static class ClipperX
{
    /// <summary>
    /// For each <c>(path, distance, taper)</c>: buffers the polyline (round pen, or a one-sided taper wedge), skipping paths
    /// with too few points and non-positive distances, then unions all parts into one set.
    /// </summary>
    public static List<ExPolygon> BufferEach(IEnumerable<(IReadOnlyList<Vec2> P, double D, bool Taper)> items)
    {
        var parts = new List<ExPolygon>();
        foreach (var (p, d, taper) in items)
        {
            // A taper wedge needs at least 3 points and a round pen 2. Non-positive distances are
            // skipped.
            int minPts = taper ? 3 : 2; if (p.Count < minPts || d <= 0) continue;
            parts.AddRange(PolyOps.Buffer(p, d, taper ? EndCap.OneSideLeft : EndCap.Round, JoinStyle.Round, 3));
        }
        // With no parts the union is skipped and the empty list itself is returned.
        return parts.Count == 0 ? parts : PolyOps.Union(parts);
    }
}
