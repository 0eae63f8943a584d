using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>One group of faces that needs support, described for the report: its kind, area, height range,
/// plan bounds, triangles and a readable note.</summary>
public sealed record OverhangRegion(string Kind, double AreaMm2, double ZMin, double ZMax, Vec2 Min, Vec2 Max,
    IReadOnlyList<int> Triangles, string Note);

/// <summary>Tells apart "no support needed" from "needs support", and why.</summary>
internal sealed partial class OverhangAnalyser
{
    private readonly MeshInfo _mi;
    private readonly SupportConfig _cfg;
    private readonly SurfaceLocator _loc;
    private readonly LayerPlan _plan;
    private readonly VolumeRegion _enf, _blk;
    private int[] _ks = null!;            // the layer each face is printed on (negative: none)
    private Vec3[] _pin = null!;          // the face centroids, stepped just inside the mesh
    private readonly Lazy<MeshBvh> _rays;     // ray casting against the mesh, built on first use
    private PlanarSlicer? _slicer;        // the contours on the actual object

    private MeshBvh Rays => _rays.Value;
    private PlanarSlicer Slicer => _slicer ??= new(_mi.Mesh, 1.0);

    public OverhangAnalyser(MeshInfo mi, LayerPlan plan, SupportConfig cfg, VolumeRegion enforcers, VolumeRegion blockers, byte[]? paint = null)
    {
        _mi = mi; _cfg = cfg; _plan = plan; _loc = new(plan);
        _rays = new(() => new MeshBvh(mi.Mesh, 4));
        _enf = enforcers; _blk = blockers;                  // the painted regions
        _paint = paint;                                    // the paint per triangle, null without
    }

    private readonly byte[]? _paint;

    private static double Deg(double r) => r * 180.0 / Math.PI;

    /// <summary>Enclosed ceiling: a point just off the face and slightly lowered sees the mesh in each of eight
    /// horizontal directions.</summary>
    private bool Enclosed(int t)
    {
        // The start point is 0.05 off the face and 0.05 lower.
        Vec3 basePt = _mi.C[t] + _mi.N[t] * 0.05 - new Vec3(0, 0, 0.05);
        for (int i = 0; i < 8; i++)
        {
            // The 0.37 offset starts the rays at about 16.65° and then spaces them 45° apart, so
            // none runs exactly along X or Y.
            double a = 2 * Math.PI * (i + 0.37) / 8;
            if (!Rays.AnyHit(basePt, new Vec3(Math.Cos(a), Math.Sin(a), 0), 1e-6, double.PositiveInfinity)) return false;
        }
        return true;
    }

    /// <summary>The shadow of a component on the bed (union of its triangles, orientation without a negative area).</summary>
    private List<ExPolygon> Footprint(List<int> comp)
    {
        List<Polygon2> tris = comp.Select(t =>
        {
            var (a, b, c) = _mi.Tri(t);
            Polygon2 p = new([a.XY, b.XY, c.XY]);
            // Triangles are turned counter-clockwise, and near-zero ones are dropped, so the union
            // gets no negative areas.
            if (p.SignedArea() < 0) p.Points.Reverse();
            return p;
        }).Where(p => Math.Abs(p.SignedArea()) > 1e-9).ToList();
        return PolyOps.Union(tris);
    }

    /// <summary>A bridge: a component of faces within 10° of horizontal, printed on a horizontal layer, whose
    /// footprint is held by the cross-section just below it along enough of its perimeter and, with a maximum
    /// bridge length set, lies nowhere farther than half that length from where it is held.</summary>
    private bool IsBridge(List<int> comp, float[] gs)
    {
        if (comp.Any(t => gs[t] > 10f)) return false;
        // The group height is the area-weighted mean of the centroids:
        double area = comp.Sum(t => _mi.A[t]);
        double gz = comp.Sum(t => _mi.C[t].Z * _mi.A[t]) / area;
        int big = comp.OrderByDescending(t => _mi.A[t]).First();
        Vec3 axisBig = _ks[big] < 0 ? Vec3.UnitZ : _loc.AxisOn(_ks[big], _pin[big]);
        // 0.996 is roughly cos 5.1°, so the layer axis must be within about 5° of vertical.
        if (axisBig.Z < 0.996) return false;                        // printed on a tilted layer
        List<ExPolygon> fp = Footprint(comp);
        if (fp.Count == 0) return false;
        double w = _cfg.LineWidth;
        // The ring one line width around the footprint that the cross-section just below it holds:
        List<ExPolygon> cur = Slicer.Slice(gz - Math.Min(0.1, _cfg.LayerHeight / 2));
        List<ExPolygon> gap = PolyOps.Intersection(PolyOps.Difference(Geo2.Grow(fp, w), fp), cur);
        // Ring area divided by width gives the held edge length. For example, 8 mm² at w = 0.4
        // means 20 mm is held.
        double heldLength = PolyOps.Area(gap) / w;
        double perim = fp.Sum(e => Perimeter(e.Contour) + e.Holes.Sum(Perimeter));
        // For example, a 50 mm perimeter needs at least 20 mm held.
        if (perim <= 0 || heldLength < 0.4 * perim) return false;      // held along less than 0.4 of its perimeter
        // Without a maximum length, any held bridge passes.
        if (_cfg.MaxBridgeLength <= 0) return true;
        // Every footprint point must lie within half the maximum of a held edge. A maximum of 10
        // allows 5 mm.
        return Geo2.Empty(PolyOps.Difference(fp, Geo2.Grow(gap, _cfg.MaxBridgeLength / 2)));
    }

    private static double Perimeter(Polygon2 p)
    {
        // The polygon is closed, so the edge from the last point back to the first is counted.
        double p0 = 0; for (int i = 0; i < p.Points.Count; i++) p0 += (p.Points[i] - p.Points[(i + 1) % p.Points.Count]).Length; return p0;
    }

    /// <summary>Describes a region for the report (what, where, how big, what is wrong with it).</summary>
    private OverhangRegion Describe(List<int> comp, float[] gs, bool[] unanchored, bool[] enforced)
    {
        double area = comp.Sum(t => _mi.A[t]);
        double zMin = comp.Min(t => _mi.ZMin[t]), zMax = comp.Max(t => _mi.ZMax[t]);
        // The bounds start inverted so that the first vertex sets them.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (int t in comp)
        {
            var (a, b, c) = _mi.Tri(t);
            foreach (var v in new[] { a, b, c }) { x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y); x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y); }
        }
        // This is the area of faces within 10° of facing straight down.
        double steep = comp.Where(t => gs[t] < 10f).Sum(t => _mi.A[t]);
        int rep = comp.OrderByDescending(t => _mi.A[t]).First();
        string dims = $"{area:0.#} mm², {x1 - x0:0.#} x {y1 - y0:0.#} mm";
        string kind, note;
        // Kinds are checked in order. A region is enforced only if every face is enforced. The
        // unanchored kind is decided by face count, not by area.
        if ((comp.All(t => enforced[t])))
        {
            kind = "enforced";
            note = $"support enforcer at z {zMin:0.0}-{zMax:0.0} ({dims}) forces support";
        }
        else if (steep > 0.5 * area && Enclosed(rep))
        {
            kind = "closed-ceiling";
            note = $"closed ceiling at z {zMin:0.0} ({dims}) needs bridging/support";
        }
        else if (comp.Count(t => unanchored[t]) * 2 > comp.Count)
        {
            kind = "unanchored";
            note = $"overhang at z {zMin:0.0}-{zMax:0.0} ({dims}) cannot be grown by the tilted layers (no anchor; starts in mid-air) - needs support";
        }
        else
        {
            kind = "overhang";
            note = $"overhang at z {zMin:0.0}-{zMax:0.0} ({dims}) needs support";
        }
        return new OverhangRegion(kind, area, zMin, zMax, new Vec2(x0, y0), new Vec2(x1, y1), comp, note);
    }

    /// <summary>The face normal without its part along the local layer axis, projected onto the bed plane.</summary>
    private Vec2 InPlaneNormal(Vec3 p, ref FaceFrame a)
    {
        Vec3 ax = _loc.AxisOn(a.k, p);
        return (a.nrm - ax * a.nrm.Dot(ax)).XY;
    }
}
