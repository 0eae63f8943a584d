namespace RALRAVIK.Support;

using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

/// <summary>
/// Lightning infill: sparse branches from leaf points to the area boundary, built from the top layer down.
/// </summary>
internal static class Lightning
{
    /// <summary>
    /// Walks layers top-down so leaves can be carried downward, and appends to each layer's
    /// LightningLines. With a layer height of 0.2 and pruneDeg 45, a leaf moves at most 0.2 per
    /// layer.
    /// </summary>
    public static void Build(IReadOnlyList<SupportLayer> layers, double w, int walls, double reach, double pruneDeg)
    {
        double slope = Math.Tan(pruneDeg * Math.PI / 180.0);
        List<Vec2> above = new();
        // interface areas of the layer above, where new roots may start
        List<ExPolygon> prevRoof = new();
        for (int li = layers.Count - 1; li >= 0; li--)
        {
            SupportLayer L = layers[li];
            // Shrinking by walls*w keeps the lines inside the perimeter walls.
            List<ExPolygon> current = L.Base.Count == 0 ? new() : Geo2.Grow(L.Base, -walls * w);
            if (current.Count == 0)
            {
                // A layer with no infill area ends every leaf, but its interfaces still seed the
                // layer below.
                above.Clear();
                prevRoof = PolyOps.Union(L.TopInterface.Concat(L.BottomInterface).Concat(L.Transition));
                continue;
            }
            double maxMove = L.Height * slope;

            // 1) carry leaves down where the area still exists and they are farther than reach from the boundary
            List<Vec2> next = new();
            foreach (Vec2 p in above)
            {
                if (!Geo2.Inside(current, p))
                    continue;
                var (d, c) = Geo2.Closest(current, p);
                // A leaf within reach of the boundary counts as supported and stops here.
                if (d <= reach)
                    continue;
                // Moves toward the nearest boundary point, but never closer than reach.
                next.Add(p + (c - p).Normalized() * Math.Min(maxMove, d - reach));
            }
            if (prevRoof.Count > 0)
            {
                // 2) new roots: grid points over area that the ceiling above needed, now ≥ reach from current boundary
                List<ExPolygon> bearable = PolyOps.Intersection(prevRoof, Geo2.Grow(current, -reach));
                if (bearable.Count > 0)
                {
                    var (lo, hi) = Geo2.Bounds(bearable);
                    // Grid lines sit on multiples of reach, so seed points line up from layer to
                    // layer.
                    for (double x = Math.Floor(lo.X / reach) * reach; x <= hi.X; x += reach)
                        for (double y = Math.Floor(lo.Y / reach) * reach; y <= hi.Y; y += reach)
                        {
                            Vec2 p = new(x, y);
                            if (Geo2.Inside(bearable, p) && !next.Any(o => (o - p).Length < 0.7 * reach))
                                next.Add(p);
                        }
                }
            }
            above = new();
            foreach (Vec2 p in next)
            {
                // Leaves closer than w merge into their midpoint. The result depends on the order
                // of next.
                int j = above.FindIndex(o => (o - p).Length < w);
                if (j >= 0)
                    above[j] = (above[j] + p) * 0.5;
                else
                    above.Add(p);
            }
            foreach (Vec2 p in above)
            {
                Vec2 contact = Geo2.Closest(current, p).pt;
                if ((contact - p).Length > 1e-6)
                    L.LightningLines.Add(new List<Vec2> { p, contact });
            }
            // interface areas of this layer seed roots on the layer below
            prevRoof = PolyOps.Union(L.TopInterface.Concat(L.BottomInterface).Concat(L.Transition));
        }
    }
}
