/*
 * Carries 2D slice regions from one layer surface's UV space into another's. Transfer thins each
 * polygon's edges into short pieces with Densify, moves every sample through MapPoint, and unions
 * the mapped pieces, so straight edges can follow a curved target.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Slicing.Geometry;

namespace RALRAVIK.Slicing;

public static class LayerTransfer
{
    /// <summary>Re-maps slice regions from one layer surface onto another. Planar↔planar = 1:1; otherwise
    /// each densified sample is snapped onto the receiver's surface along its nozzle axis. Returns null
    /// on family mismatch (cylindrical vs. non-cylindrical) so callers can skip.</summary>
    public static List<ExPolygon> Transfer(IReadOnlyList<ExPolygon> src, ILayerSurface from, ILayerSurface to)
    {
        if (from.Kind == SurfaceKind.Planar && to.Kind == SurfaceKind.Planar) return src.ToList();
        if ((from.Kind == SurfaceKind.Cylindrical) != (to.Kind == SurfaceKind.Cylindrical)) return null!;
        if (src.Count == 0) return new();
        var part = new List<ExPolygon>(src.Count);
        foreach (var s in src)
            part.Add(Poly2.Map(Densify(s, 1.0), uv => MapPoint(uv, from, to)));
        // Mapped pieces may overlap, so they are merged into one set.
        return PolyOps.Union(part);
    }

    private static ExPolygon Densify(ExPolygon e, double maxSeg)
    {
        Polygon2 Ring(Polygon2 p)
        {
            var q = new Polygon2();
            int n = p.Points.Count;
            for (int k = 0; k < n; k++)
            {
                var a = p.Points[k]; var b = p.Points[(k + 1) % n];
                q.Points.Add(a);
                // An edge is cut into ceil(length/maxSeg) equal parts: with maxSeg 1.0 an edge of
                // length 2.5 gives divs 3 and adds points at 1/3 and 2/3, while b is added as the
                // next edge's start.
                int divs = (int)Math.Ceiling((b - a).Length / maxSeg);
                for (int d = 1; d < divs; d++) q.Points.Add(a + (b - a) * ((double)d / divs));
            }
            return q;
        }
        var r = new ExPolygon { Contour = Ring(e.Contour) };
        foreach (var h in e.Holes) r.Holes.Add(Ring(h));
        return r;
    }

    private static Vec2 MapPoint(Vec2 uv, ILayerSurface from, ILayerSurface to)
    {
        var p = from.To3D(uv);
        // The point is lifted to 3D, then stepped along the target's nozzle axis by its signed
        // distance, at most eight times, stopping early within 1e-9.
        for (int i = 0; i < 8; i++)
        {
            double d = to.SignedDistance(p);
            if (Math.Abs(d) < 1e-9) break;
            p -= to.NozzleAxis(to.ToUV(p)) * d;
        }
        return to.ToUV(p);
    }
}
