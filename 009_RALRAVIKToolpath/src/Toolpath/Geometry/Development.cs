/*
 * Unrolls a cone's UV domain into a flat annular sector so fill can be planned in a frame where
 * distances along the surface hold. Make fixes the cut angle and the sector placement. Split then
 * breaks an area into an untouched inner disk piece and an outer piece mapped through ToDev. The
 * outer piece is first slit along the cut ray and densified, because straight UV edges become
 * curves after mapping. Paths planned in a piece's frame return through MapBack and FromFrame.
 * Artificial tells sector-edge segments apart from real boundary edges.
 */
using RALRAVIK.Core.Polygons;
using RALRAVIK.Contracts;

namespace RALRAVIK.Toolpath.Geometry;

/// <summary>
/// Conical-frustum developable: UV (Z, θ around cone axis) → 2-D plane where the surface is a
/// circular annular sector, cutting the mesh along θ = θ_cut so the sector is contiguous. Distances
/// within a piece are preserved; pieces are connected through artificial sector edges.
/// </summary>
internal sealed class Development
{
    /// <summary>
    /// ThetaCut is where the ring is slit. Omega is the angle in the developed plane where the
    /// sector starts.
    /// </summary>
    public required ConeInfo Cone;
    public double ThetaCut, Omega;

    public static Development Make(ConeInfo cone, double thetaCut)
        => new Development { Cone = cone, ThetaCut = thetaCut, Omega = thetaCut + Math.PI - Math.PI * cone.CosA };

    public Vec2 ToDev(Vec2 uv)
    {
        var d = uv - Cone.Axis;
        double r = d.Length;
        // phi is the angle from the cut, wrapped into [0, 2π), so each point falls on one side of
        // the slit.
        double phi = Math.Atan2(d.Y, d.X) - ThetaCut; phi %= Math.PI * 2; if (phi < 0) phi += Math.PI * 2;
        // A full turn shrinks to 2π·CosA, and radius scales by K.
        double theta = phi * Cone.CosA + Omega;
        double rho = r * Cone.K;
        return new Vec2(rho * Math.Cos(theta), rho * Math.Sin(theta));
    }

    public Vec2 FromDev(Vec2 q)
    {
        double rho = q.Length;
        double a = Math.Atan2(q.Y, q.X) - Omega;
        double span = Math.PI * 2 * Cone.CosA; a %= Math.PI * 2; if (a < 0) a += Math.PI * 2;
        // Angles in the unused wedge outside the sector clamp to whichever sector edge is nearer,
        // going around the circle.
        if (a > span) a = (a - span < Math.PI * 2 - a) ? span : 0.0;     // snap to nearest valid sector
        double phi = ThetaCut + a / Cone.CosA;
        double r = rho / Cone.K;
        return Cone.Axis + new Vec2(r * Math.Cos(phi), r * Math.Sin(phi));
    }

    /// <summary>Split an area into pieces: an inner region (no θ cut, at/below the axis throat) and a
    /// sector piece (cut inserted). Single piece if the footprint is everything.</summary>
    public List<Piece> Split(List<ExPolygon> area)
    {
        var pieces = new List<Piece>();
        var boundary = SegmentGrid.FromExPolygons(area, 0);
        // An edge counts as artificial when its midpoint is more than 0.02 from the real area
        // boundary. The inner piece uses the test as is, and the outer piece maps its endpoints
        // back to UV first.
        bool Artificial(Vec2 a, Vec2 b) => boundary.Nearest(Geo.Lerp(a, b, 0.5), 0.05, out _, out _) > 0.02;

        double innerS = Cone.R0;
        var outerArea = area; List<ExPolygon> innerArea = new();
        if (innerS > 0.001)
        {
            // A 720-gon stands in for the throat disk of radius R0. Below 0.001 the whole area is
            // treated as outer.
            var inner = new List<ExPolygon> { Circle(Cone.Axis, innerS, 720) };
            innerArea = PolyOps.Intersection(area, inner);
            outerArea = PolyOps.Difference(area, inner);
        }
        if (innerArea.Count > 0)
        {
            pieces.Add(new Piece
            {
                Area = innerArea,
                ToFrame = p => p,
                FromFrame = p => p,
                Artificial = (A, B) => Artificial(A, B),   // inner region has no θ-discontinuity
                Identity = true,
            });
        }
        if (outerArea.Count > 0)
        {
            var b = Geo.Bounds(outerArea);
            // The extra 10 makes the slit run past every point of the area.
            double reach = b.Corners().Max(c => Geo.Dist(c, Cone.Axis)) + 10;
            // narrow gap wedge at θ_cut so the ring reads as contiguous (projected onto cut ray through axis)
            var dir = new Vec2(Math.Cos(ThetaCut), Math.Sin(ThetaCut));
            // The slit is 0.001 wide and starts 0.001 behind the axis, so it fully cuts rings that
            // go round the axis.
            var perp = new Vec2(-dir.Y, dir.X) * 0.0005;
            var gap = new ExPolygon
            {
                Contour = new Polygon2(new[] { Cone.Axis - dir * 0.001 - perp, Cone.Axis + dir * reach - perp,
                                               Cone.Axis + dir * reach + perp, Cone.Axis - dir * 0.001 + perp })
            };
            outerArea = PolyOps.Difference(outerArea, new[] { gap });
            var polys = new List<Polygon2>();
            foreach (var ep in outerArea)
                foreach (var ring in Geo.Rings(ep))
                {
                    polys.Add(new Polygon2(DensifyPolar(ring).Select(ToDev)));
                }
            // The union merges the mapped rings back into polygons with holes in the developed
            // frame.
            var unioned = PolyOps.Union(polys, true);
            pieces.Add(new Piece
            {
                Area = unioned,
                ToFrame = ToDev, FromFrame = FromDev, Artificial = (A, B) => Artificial(FromDev(A), FromDev(B)),
            });
        }
        return pieces;
    }

    private List<Vec2> DensifyPolar(IReadOnlyList<Vec2> ring)
    {
        var outp = new List<Vec2>();
        int n = ring.Count;
        for (int i = 0; i < n; i++)
        {
            var a = ring[i]; var b = ring[(i + 1) % n];
            outp.Add(a);
            double len = Geo.Dist(a, b);
            double ra = Geo.Dist(a, Cone.Axis), rb = Geo.Dist(b, Cone.Axis);
            double dPhi = Math.Abs(Math.Atan2((a - Cone.Axis).Cross(b - Cone.Axis), (a - Cone.Axis).Dot(b - Cone.Axis)));
            // Spacing is at most 0.5 along the edge and about 1° of turn. Example: an edge of
            // length 3 spanning 10° gets max(6, 10) = 10 pieces.
            int segs = Math.Max((int)Math.Ceiling(len / 0.5), (int)Math.Ceiling(dPhi / (Math.PI / 180)));
            // Near the axis the angle changes fast, so spacing tightens to 0.05. The count is
            // capped at 2000 per edge.
            if (Math.Min(ra, rb) < 1) segs = Math.Max(segs, (int)Math.Ceiling(len / 0.05));
            segs = Math.Min(segs, 2000);
            for (int k = 1; k < segs; k++) outp.Add(Geo.Lerp(a, b, (double)k / segs));
        }
        return outp;
    }

    public static List<Vec2> MapBack(List<Vec2> pl, Func<Vec2, Vec2> from, bool identity)
    {
        // Identity pieces get the input list back itself, not a copy.
        if (identity) return pl;
        var outp = new List<Vec2>(pl.Count * 2);
        for (int i = 0; i < pl.Count; i++)
        {
            if (i > 0)
            {
                // Each segment is resampled at 0.5 or finer before mapping, because a straight
                // line in the developed frame is a curve in UV. Example: d = 1.2 gives n = 3, so
                // two points are added at 1/3 and 2/3.
                var a = pl[i - 1]; var b = pl[i]; double d = Geo.Dist(a, b); int n = (int)Math.Ceiling(d / 0.5);
                for (int k = 1; k < n; k++) outp.Add(from(Geo.Lerp(a, b, (double)k / n)));
            }
            outp.Add(from(pl[i]));
        }
        return outp;
    }

    private static ExPolygon Circle(Vec2 c, double r, int n)
    {
        var p = new ExPolygon();
        for (int i = 0; i < n; i++) { double a = 2 * Math.PI * i / n; p.Contour.Points.Add(new Vec2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a))); }
        return p;
    }

    /// <summary>Best θ_cut: a direction far from the footprint (continuous region), sampling interior.</summary>
    public static double ChooseCut(Vec2 axis, IEnumerable<ExPolygon> footprint)
    {
        // One bin per degree of direction around the axis, marked when any sampled footprint point
        // lies there.
        var occupied = new bool[360];
        var fpList = footprint.ToList();
        if (fpList.Count == 0) return Math.PI / 2;
        var b = Geo.Bounds(fpList);
        var grid = SegmentGrid.FromExPolygons(fpList, 0);
        // The grid step targets about 120 samples across the larger side, but never finer than
        // 0.2.
        double step = Math.Max(Math.Max(b.Width, b.Height) / 120, 0.2);
        for (double y = b.MinY; y <= b.MaxY; y += step)
            for (double x = b.MinX; x <= b.MaxX; x += step)
            {
                var pp = new Vec2(x, y);
                if (!grid.Inside(pp)) continue;
                double ang = Math.Atan2(y - axis.Y, x - axis.X) * 180 / Math.PI;
                // The double modulo maps negative angles into 0..359.
                int bin = ((int)Math.Floor(ang) % 360 + 360) % 360;
                occupied[bin] = true;
            }
        int bestLen = 0, bestCenter = -1;
        for (int start = 0; start < 360; start++)
        {
            if (occupied[start]) continue;
            int runLen = 0;
            while (runLen < 360 && !occupied[(start + runLen) % 360]) runLen++;
            if (runLen > bestLen) { bestLen = runLen; bestCenter = start; }
        }
        // The result is the centre of the longest empty run in radians. Example: a free run from
        // 100° of length 40 gives 120°. Runs shorter than 3° fall back to π/2, as an empty
        // footprint does.
        return bestLen >= 3 ? ((bestCenter + bestLen / 2.0) * Math.PI / 180) : Math.PI / 2;
    }

    /// <summary>
    /// Area is in the piece's own frame. FromFrame converts back to UV, and Identity lets MapBack
    /// skip the conversion.
    /// </summary>
    public sealed class Piece
    {
        public required List<ExPolygon> Area;
        public required Func<Vec2, Vec2> ToFrame;
        public required Func<Vec2, Vec2> FromFrame;
        public required Func<Vec2, Vec2, bool> Artificial;
        public bool Identity;
    }
}
