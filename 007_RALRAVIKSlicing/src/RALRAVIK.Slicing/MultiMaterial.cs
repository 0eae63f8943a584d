/*
 * Builds and adjusts the per-extruder regions of one layer. PaintRegions turns painted segments
 * into tag regions by sampling a distance field on a grid, with SegmentIndex answering
 * nearest-segment queries. SlabPaint builds seam and anti regions from tagged mesh triangles in
 * the band between two surface levels. Interlock and Overlap edit a list of ExtruderArea in place
 * by writing record copies, so each works on the areas earlier steps left.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing;

/// <summary>Per-extruder region accumulation across a layer.</summary>
public sealed record ExtruderArea(int Extruder, List<ExPolygon> Areas);

internal static class Segmentation
{
    /// <summary>Splits the islands into one region per paint tag: a point belongs to a tag when it lies
    /// closer to that tag's segments than to any other tag's segments (untagged ones included) and,
    /// if maxWidth &gt; 0, closer than maxWidth.</summary>
    public static List<(byte Tag, List<ExPolygon> Areas)> PaintRegions(
        List<ExPolygon> islands, IReadOnlyList<(byte Tag, Vec2 A, Vec2 B)> segs, double maxWidth)
    {
        var result = new List<(byte, List<ExPolygon>)>();
        // Tag 0 means untagged: it gets no region of its own but is still indexed below as a
        // competitor.
        var tags = segs.Where(s => s.Tag != 0).Select(s => s.Tag).Distinct().OrderBy(t => t).ToList();
        if (tags.Count == 0 || islands.Count == 0) return result;

        var bbox = Poly2.Bounds(islands).Expand(0.5);
        // The grid step is the larger bbox side over 150, clamped to [0.05, 1.0]. A bbox 30 wide
        // gives 0.2, and one 300 wide is capped at 1.0.
        double step = Math.Clamp(Math.Max(bbox.Width, bbox.Height) / 150, 0.05, 1.0);
        // The index cell is 8 steps but at least 1, so step 0.2 gives 1.6 and step 0.05 gives 1.
        var idx = tags.Prepend((byte)0).ToDictionary(t => t,
            t => new SegmentIndex([.. segs.Where(s => s.Tag == t).Select(s => (s.A, s.B))], Math.Max(1, 8 * step)));
        foreach (var t in tags)
        {
            var mine = idx[t];
            var others = idx.Where(kv => kv.Key != t).Select(kv => kv.Value).ToList();
            // The field is negative where p is nearer this tag than any other tag and than
            // maxWidth. A maxWidth of zero or less sets no cap. Level 0 extracts that area, which
            // is then clipped to the islands.
            var voro = IsoRegion.Below((x, y) =>
            {
                var p = new Vec2(x, y);
                double wall = maxWidth > 0 ? maxWidth : double.PositiveInfinity;
                foreach (var o in others) wall = Math.Min(wall, o.Distance(p));
                return mine.Distance(p) - wall;
            }, bbox, step, 0);
            var part = PolyOpsX.Intersect(voro, islands);
            if (part.Count > 0) result.Add((t, part));
        }
        return result;
    }

    /// <summary>Interlock: bands of depth·width where two extruders meet are split into stripes of the
    /// given width, shared between both extruders; the stripe direction alternates every layerCount
    /// layers. Gated on Width>0 && Depth>0.</summary>
    public static void Interlock(List<ExtruderArea> areas, List<ExPolygon> islands, int layerIndex, double width,
                                 int depth, int layerCount, int avoidance)
    {
        if (areas.Count < 2 || width <= 0 || depth <= 0) return;
        // Shrinking the islands by avoidance·width keeps the stripes that far inside the outline.
        var safe = avoidance > 0 ? PolyOpsX.Offset(islands, -avoidance * width) : islands;
        // The direction flips every layerCount layers: with layerCount 3, layers 0–2 use alongX
        // and 3–5 the other axis. Max guards a zero count.
        bool alongX = (layerIndex / Math.Max(1, layerCount)) % 2 == 0;
        for (int i = 0; i < areas.Count; i++)
            for (int j = i + 1; j < areas.Count; j++)
            {
                if (areas[i].Areas.Count == 0 || areas[j].Areas.Count == 0) continue;
                // Each area is grown by depth·width and cut to the other area, from both sides, so
                // the band reaches that depth into both extruders.
                var common = PolyOpsX.Union(
                    PolyOpsX.Intersect(PolyOpsX.Offset(areas[i].Areas, depth * width), areas[j].Areas),
                    PolyOpsX.Intersect(PolyOpsX.Offset(areas[j].Areas, depth * width), areas[i].Areas));
                common = PolyOpsX.Intersect(common, safe);
                if (common.Count == 0) continue;
                // The bounds are grown by one width so the stripes cover the band's edges. Even
                // stripes replace the band in area i, odd ones in area j.
                var (c0, c1) = Stripes(Poly2.Bounds(common).Expand(width), width, alongX);
                var p0 = PolyOpsX.Intersect(common, c0);
                var p1 = PolyOpsX.Intersect(common, c1);
                // The new record is written back, so later pairs see areas that are already
                // striped.
                areas[i] = areas[i] with { Areas = PolyOpsX.Union(PolyOpsX.Subtract(areas[i].Areas, common), p0) };
                areas[j] = areas[j] with { Areas = PolyOpsX.Union(PolyOpsX.Subtract(areas[j].Areas, common), p1) };
            }
    }

    public static (List<ExPolygon> even, List<ExPolygon> odd) Stripes(Box2 box, double w, bool alongX)
    {
        var even = new List<ExPolygon>(); var odd = new List<ExPolygon>();
        // With alongX, the stripes run along X and are stacked across Y. Starting k at floor(s0/w)
        // puts stripe edges on multiples of w: for s0 = 2.3 and w = 1, the first stripe spans 2 to
        // 3.
        double s0 = alongX ? box.Min.Y : box.Min.X, s1 = alongX ? box.Max.Y : box.Max.X;
        for (long k = (long)Math.Floor(s0 / w); k * w < s1; k++)
        {
            double a = k * w, b = a + w;
            var r = alongX ? new Box2(new(box.Min.X, a), new(box.Max.X, b)) : new Box2(new(a, box.Min.Y), new(b, box.Max.Y));
            (k % 2 == 0 ? even : odd).Add(Poly2.Rect(r));
        }
        return (even, odd);
    }

    public static void Overlap(List<ExtruderArea> areas, List<ExPolygon> islands, double overlap)
    {
        // Each area grows by half of overlap and is clipped to the islands, so two touching
        // extruders share a strip about overlap wide.
        if (overlap <= 0 || areas.Count < 2) return;
        for (int i = 0; i < areas.Count; i++)
            areas[i] = areas[i] with { Areas = PolyOpsX.Intersect(PolyOpsX.Offset(areas[i].Areas, overlap / 2), islands) };
    }

    /// <summary>Paint regions from the tagged mesh triangles clipped (Sutherland–Hodgman) to the parameter
    /// band between the previous and the current level. Tag 1 goes to seam, every other tag to anti.</summary>
    public static (List<ExPolygon> seam, List<ExPolygon> anti) SlabPaint(Engine.MeshData md, byte[] tags, LayerSurfaceBase s)
    {
        var seam = new List<Polygon2>(); var anti = new List<Polygon2>();
        double lo = s.PrevLevel, hi = s.Level;
        for (int t = 0; t < md.NT; t++)
        {
            // When Src has one entry per triangle, it gives the index into tags. Otherwise the
            // triangle index is used, and indices past the tags array count as untagged.
            int src = md.Src.Length == md.NT ? md.Src[t] : t;
            var tg = src < tags.Length ? tags[src] : (byte)0;
            if (tg == 0) continue;
            var p = new[] { md.P(md.T[3 * t]), md.P(md.T[3 * t + 1]), md.P(md.T[3 * t + 2]) };
            // w holds each vertex's level parameter. Triangles wholly at or below PrevLevel, or
            // wholly above Level, are skipped.
            var w = p.Select(v => s.Map.Level(v)).ToArray();
            if (w.Max() <= lo + 1e-9 || w.Min() > hi + 1e-9) continue;
            // SH against both planes in (3D point, parameter) — both interpolate linearly
            static List<(Vec3 p, double w)> Clip(List<(Vec3 p, double w)> poly, Func<double, double> f)
            {
                var res = new List<(Vec3, double)>();
                for (int i = 0; i < poly.Count; i++)
                {
                    var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                    double fa = f(a.w), fb = f(b.w);
                    // A vertex is kept where f ≥ 0, and a crossing is added at u = fa/(fa−fb). For
                    // example, fa 0.2 and fb −0.6 give u 0.25, which interpolates both the 3D
                    // point and the parameter.
                    if (fa >= 0) res.Add(a);
                    if ((fa >= 0) != (fb >= 0))
                    {
                        double u = fa / (fa - fb);
                        res.Add((Vec3.Lerp(a.p, b.p, u), a.w + (b.w - a.w) * u));
                    }
                }
                return res;
            }
            // The inner clip keeps w ≥ lo, and the outer keeps w ≤ hi with a 1e-9 tolerance.
            var clipped = Clip(Clip([(p[0], w[0]), (p[1], w[1]), (p[2], w[2])], x => x - lo),
                               x => hi + 1e-9 - x);
            var piece = clipped.Select(q => q.p).ToList();
            if (piece.Count < 3) continue;
            var uv = new Polygon2(piece.Select(s.ToUV));
            // Pieces whose UV area is under 1e-6 are dropped before the union.
            if (Math.Abs(uv.SignedArea()) < 1e-6) continue;
            (tg == 1 ? seam : anti).Add(uv);
        }
        return (seam.Count > 0 ? PolyOps.Union(seam, false) : new List<ExPolygon>(),
                anti.Count > 0 ? PolyOps.Union(anti, false) : new List<ExPolygon>());
    }

    /// <summary>Uniform-grid index over segments for nearest-segment distance queries.</summary>
    private sealed class SegmentIndex
    {
        private readonly List<(Vec2 A, Vec2 B)> segs;
        private readonly double cell;
        private readonly int maxRing;
        /// <summary>
        /// Maps a cell coordinate to the indices of segments whose bounding box covers that cell,
        /// so one segment can sit in many cells.
        /// </summary>
        private readonly Dictionary<(int, int), List<int>> grid = new();

        public SegmentIndex(List<(Vec2 A, Vec2 B)> segs, double cell)
        {
            this.segs = segs;
            this.cell = cell;
            int lo = int.MaxValue, hi = int.MinValue;
            for (int i = 0; i < segs.Count; i++)
            {
                var (a, b) = segs[i];
                int x0 = (int)Math.Floor(Math.Min(a.X, b.X) / cell), x1 = (int)Math.Floor(Math.Max(a.X, b.X) / cell);
                int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / cell), y1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / cell);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        if (!grid.TryGetValue((x, y), out var list)) grid[(x, y)] = list = new List<int>();
                        list.Add(i);
                    }
                // lo and hi take the extreme cell coordinates over both axes. maxRing is their
                // span plus 2, enough rings to cross the occupied grid.
                lo = Math.Min(lo, Math.Min(x0, y0));
                hi = Math.Max(hi, Math.Max(x1, y1));
            }
            maxRing = segs.Count == 0 ? 0 : hi - lo + 2;
        }

        public double Distance(Vec2 p)
        {
            if (segs.Count == 0) return double.PositiveInfinity;
            // With 512 segments or fewer, every segment is checked directly and the grid is not
            // used.
            if (segs.Count <= 512)
            {
                double best = double.PositiveInfinity;
                foreach (var (a, b) in segs) best = Math.Min(best, Poly2.SegDist(p, a, b));
                return best;
            }
            int cx = (int)Math.Floor(p.X / cell), cy = (int)Math.Floor(p.Y / cell);
            double d = double.PositiveInfinity;
            // Rings of cells at Chebyshev distance r around p's cell are searched outward. Adding
            // |cx|+|cy| lets a query far outside the occupied grid still reach it.
            for (int r = 0; r <= maxRing + Math.Abs(cx) + Math.Abs(cy); r++)
            {
                // Every cell on ring r lies at least (r−1)·cell from p, so once d is smaller, no
                // later ring can hold a closer segment.
                if (d < (r - 1) * cell) break;
                for (int x = cx - r; x <= cx + r; x++)
                    for (int y = cy - r; y <= cy + r; y++)
                    {
                        // Only the square's border is scanned, because the inner rings were
                        // already visited.
                        if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) != r) continue;
                        if (!grid.TryGetValue((x, y), out var list)) continue;
                        foreach (int k in list) d = Math.Min(d, Poly2.SegDist(p, segs[k].A, segs[k].B));
                    }
                if (r > 4 * maxRing + 8) break;
            }
            return d;
        }
    }
}
