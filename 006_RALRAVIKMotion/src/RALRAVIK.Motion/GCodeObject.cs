namespace RALRAVIK.Motion;

using RALRAVIK.Contracts;

/// <summary>One object of the plate: its index, name, firmware-safe name, centre and the convex
/// hull of its outline.</summary>
public sealed record GCodeObject(int Index, string Name, string SafeName, Vec2 Center, IReadOnlyList<Vec2> Polygon)
{
    /// <summary>The plate objects of a sliced model. Each object's printed points give its convex
    /// hull, and the mean of the hull's vertices is its centre; the result is ordered by object
    /// index.</summary>
    public static List<GCodeObject> From(SlicedModel model)
    {
        var hulls = new Dictionary<int, List<Vec2>>();
        foreach (var lt in model.Layers)
        {
            foreach (var p in lt.Paths)
            {
                // Travel and wipe paths are excluded, so moves between objects don't widen a hull.
                // Only non-negative indices are grouped.
                if (p.ObjectIndex >= 0 && p.Role is not (PathRole.Travel or PathRole.Wipe))
                {
                    if (!hulls.TryGetValue(p.ObjectIndex, out var pts))
                    {
                        hulls[p.ObjectIndex] = pts = new List<Vec2>();
                    }

                    foreach (var pp in p.Points)
                    {
                        pts.Add(pp.P.XY);
                    }
                }
            }
        }

        var objects = new List<GCodeObject>();
        foreach (var (index, points) in hulls.OrderBy(kv => kv.Key))
        {
            var hull = Hull(points);
            // This is the vertex mean, not the area centroid. A square's corners give its middle,
            // but unevenly spaced vertices shift it.
            var center = new Vec2(hull.Average(h => h.X), hull.Average(h => h.Y));
            // A missing or blank name falls back to "object N".
            var name = index < model.ObjectNames.Count && !string.IsNullOrWhiteSpace(model.ObjectNames[index])
                ? model.ObjectNames[index]
                : $"object {index}";
            objects.Add(new GCodeObject(index, name, GCodeDialect.SafeName(name, index), center, hull));
        }

        return objects;
    }

    /// <summary>Andrew's monotone chain, counter-clockwise; inputs with fewer than three distinct
    /// points pass through, and collinear boundary points are dropped.</summary>
    private static List<Vec2> Hull(List<Vec2> p)
    {
        var pts = p.Distinct().OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
        if (pts.Count < 3)
        {
            return pts;
        }

        var hull = new List<Vec2>();
        for (var pass = 0; pass < 2; pass++)
        {
            // Each pass pops only points it added itself, so the lower chain stays intact while
            // the upper one is built.
            var start = hull.Count;
            foreach (var v in pass == 0 ? pts : pts.AsEnumerable().Reverse())
            {
                // A cross product of zero or less means no left turn, so collinear points are
                // popped as well as clockwise ones.
                while (hull.Count >= start + 2 &&
                       (hull[^1] - hull[^2]).Cross(v - hull[^2]) <= 0)
                {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(v);
            }

            // Each pass ends on the point the other pass starts with, so the last point is dropped
            // to avoid duplicates.
            hull.RemoveAt(hull.Count - 1);
        }

        return hull;
    }
}
