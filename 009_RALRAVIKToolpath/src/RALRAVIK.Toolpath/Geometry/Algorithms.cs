using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Toolpath.Geometry;

/// <summary>Polygon offsets under an optional surface metric. Without a metric (<see cref="Plain"/>) this is a plain offset; with one,
/// each edge's distance d becomes d / M.Perp(edge midpoint, edge direction), the offset ring is rebuilt vertex by vertex, the rings are
/// unioned, and an inset that comes too close to the original boundary is clipped to a plain inset.</summary>
internal sealed class MOps
{
    /// <summary>
    /// Without a metric, or for a distance near zero, the call goes straight to PolyOps.Offset, so
    /// Plain never takes the per-edge path.
    /// </summary>
    public MOps(SurfaceMetric? m) => M = m;
    public readonly SurfaceMetric? M;
    public static readonly MOps Plain = new(null);

    /// <summary>Offsets <paramref name="a"/> by <paramref name="d"/> (positive grows), scaled per edge by the metric when there is one.</summary>
    public List<ExPolygon> Offset(IEnumerable<ExPolygon> a, double d, JoinStyle join = JoinStyle.Miter)
    {
        if (M == null || Math.Abs(d) < 1e-9) return PolyOps.Offset(a, d, join, 3);
        var walls = new List<Polygon2>();
        double minR = double.MaxValue, maxR = 0; // |distance| range over the boundary; the minimum sizes the trim below
        // The input is walked twice, once for the rings and again for the inset check, so a
        // one-shot sequence is materialized once here.
        IList<ExPolygon> aa = a as IList<ExPolygon> ?? [.. a];
        foreach (var pl in aa)
            foreach (var ring in Geo.Rings(pl))
            {
                if (ring.Count < 3) continue;
                var rg = Geo.Densify(Geo.Simplify(ring, 5e-3, true), 0.5, true); // proof/perf simplify; Clipper does the final normalization
                int n = rg.Count;
                var v = new Vec2[n];
                var r = new double[n];
                var e = new Vec2[n]; // edge → next vertex (unit)
                for (int i = 0; i < n; i++)
                {
                    var eg = rg[(i + 1) % n] - rg[i];
                    double elen = eg.Length;
                    // A zero-length edge reuses the previous edge's direction, normal and
                    // distance, so nothing divides by zero. At index 0 it falls back to +X, its
                    // normal and the unscaled d.
                    if (elen < 1e-12) { e[i] = i > 0 ? e[i - 1] : new Vec2(1, 0); v[i] = i > 0 ? v[i - 1] : new Vec2(0, -1); r[i] = i > 0 ? r[i - 1] : d; continue; }
                    e[i] = eg / elen;
                    // For a counterclockwise ring this normal points outward, so a positive r
                    // moves the edge outward.
                    v[i] = new Vec2(e[i].Y, -e[i].X); // edge rotated by −90°
                    r[i] = d / M.Perp(Geo.Lerp(rg[i], rg[(i + 1) % n], 0.5), eg); // metric distance at the edge's midpoint
                    minR = Math.Min(minR, Math.Abs(r[i]));
                    maxR = Math.Max(maxR, Math.Abs(r[i]));
                }
                var outPts = new List<Vec2>(n * 2);
                for (int i = 0; i < n; i++)
                {
                    int k = (i + n - 1) % n;
                    var prev = rg[i] + v[k] * r[k];
                    var next = rg[i] + v[i] * r[i];
                    // tn equals turn, the cross of the unit normals. It is near zero only for
                    // nearly straight joins, which is why only the straight branch tests it.
                    double tn = v[k].Cross(v[i]);
                    double turn = e[k].Cross(e[i]);
                    // This branch is taken when the angle between consecutive edges is below 10°.
                    if (Math.Atan2(Math.Abs(turn), e[k].Dot(e[i])) < Math.PI / 18)
                    {
                        // nearly straight: the offset lines' intersection if it stays near the mid-point, else the mid-point
                        var mid = (prev + next) * 0.5;
                        if (Math.Abs(tn) > 1e-6)
                        {
                            // Cramer's rule for the point p relative to rg[i] with v[k]·p = r[k]
                            // and v[i]·p = r[i], where both offset lines meet.
                            double s = (r[k] * v[i].Y - v[k].Y * r[i]) / tn;
                            double c = (v[k].X * r[i] - r[k] * v[i].X) / tn;
                            var cand = rg[i] + new Vec2(s, c);
                            // The intersection is accepted only within a quarter of the larger
                            // edge distance of the midpoint. Otherwise near-parallel lines would
                            // throw it far away.
                            if (Geo.Dist(cand, mid) <= 0.25 * Math.Max(Math.Abs(r[k]), Math.Abs(r[i]))) { outPts.Add(cand); continue; }
                        }
                        outPts.Add(mid);
                    }
                    else if ((turn > 0) == (d > 0))
                    {
                        // miter, limited to 3× the distance; beyond that a bevel
                        double s = (r[k] * v[i].Y - v[k].Y * r[i]) / tn;
                        double c = (v[k].X * r[i] - r[k] * v[i].X) / tn;
                        var miter = rg[i] + new Vec2(s, c);
                        if (Geo.Dist(miter, rg[i]) <= 3 * Math.Max(Math.Abs(r[k]), Math.Abs(r[i]))) outPts.Add(miter);
                        else { outPts.Add(prev); outPts.Add(next); }
                    }
                    else
                    {
                        // the other turn: both offset ends, joined through the vertex itself
                        outPts.Add(prev);
                        // The ring loops back through the original vertex, and the union below
                        // resolves the overlap.
                        outPts.Add(rg[i]);
                        outPts.Add(next);
                    }
                }
                walls.Add(new Polygon2(outPts));
            }
        if (walls.Count == 0) return [];
        var res = PolyOps.UnionPositive(walls);
        List<ExPolygon> outList;
        // A grown result is the union. An empty inset stays empty.
        if (d > 0 || res.Count == 0) outList = d > 0 ? res : [];
        else
        {
            // This is 99% of the smallest edge distance, so the check tolerates rounding at the
            // nearest edges.
            var cut = minR * 0.99; // strictly inside every boundary
            var grid = SegmentGrid.FromExPolygons(aa, 0);
            bool fits = true;
            foreach (var q in res)
            {
                foreach (var ring in Geo.Rings(q))
                {
                    foreach (var vtx in ring)
                        if (grid.Nearest(vtx, cut, out var _, out var _) < cut) { fits = false; break; }
                    if (!fits) break;
                }
                if (!fits) break;
            }
            if (fits) outList = res;
            else
            {
                // Whatever comes too close is clipped by intersecting with a plain inset of cut.
                var c = PolyOps.Offset(aa, -cut, JoinStyle.Miter, 4); // Miter
                outList = c.Count == 0 ? [] : PolyOps.Intersection(res, c);
            }
        }
        foreach (var p in outList) { Despike(p.Contour.Points); foreach (var ho in p.Holes) Despike(ho.Points); }
        return outList;
    }
    /// <summary>
    /// Removes zero-length edges and spikes, meaning reversals sharper than 150° (cos &lt; −0.866)
    /// next to an edge shorter than 0.2. It makes at most 8 passes and never leaves fewer than 3
    /// points.
    /// </summary>
    internal static void Despike(List<Vec2> r)
    {
        bool changed = true;
        for (int pass = 0; changed && pass < 8 && r.Count > 3; pass++)
        {
            changed = false;
            for (int i = 0; i < r.Count && r.Count > 3; i++)
            {
                int m = r.Count;
                var prev = r[(i + m - 1) % m]; var cur = r[i]; var next = r[(i + 1) % m];
                var u = cur - prev; var w = next - cur;
                double lu = u.Length, lw = w.Length;
                // i-- re-examines the vertex that shifts into slot i.
                if (lu < 1e-9 || lw < 1e-9) { r.RemoveAt(i--); changed = true; continue; }
                if (u.Dot(w) / (lu * lw) < -0.866 && Math.Min(lu, lw) < 0.2) { r.RemoveAt(i--); changed = true; }
            }
        }
    }

    public List<ExPolygon> Offset2(IEnumerable<ExPolygon> a, double d1, double d2) => Offset(Offset(a, d1), d2);
    /// <summary>
    /// An inset then an outset by r drops parts narrower than about 2r.
    /// </summary>
    public List<ExPolygon> Opening(IEnumerable<ExPolygon> a, double r) => Offset(Offset(a, -r), r);
}
