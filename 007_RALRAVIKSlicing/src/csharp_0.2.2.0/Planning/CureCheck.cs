using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Slicing.Engine;
using RALRAVIK.Slicing.Geometry;
using RALRAVIK.Slicing.Surfaces;

namespace RALRAVIK.Slicing.Planning;

/// <summary>The envelope pass's last jury (0.2.1): <c>MaxTilt</c> catches almost every slope-~45° fold, but the
/// non-planar mode says more - lowering a slope's floor while PRESERVING its top pushes in-layer growth that fine
/// layers "fold out" (upper section) against memory. Simulation per part in column order: above the footprint what
/// is printed is the transfer of the layer below (the supported area is a refuge of exactly that footprint); from
/// the transfer minus a fold-out band eased from the layer's max TILT the find fraction must lie inside it, else
/// the microscopic lip is unsupported (threshold bites); and "floating" = a region of the find that does not even
/// TOUCH the transfer (rolls over their edge).</summary>
internal static class CureCheck
{
    /// <summary><c>Unsupported</c> - combined area of unsupported lips, mm2; <c>Floating</c> - detached regions, mm2.</summary>
    public sealed record Result(double Unsupported, double Floating, int Layers);

    public static Result Run(MeshData md, IReadOnlyList<LayerSurfaceBase> layers,
        IReadOnlyList<ExPolygon> floor, double floorZ, double thresholdDeg, double tolerance, CancellationToken ct)
    {
        int n = layers.Count;
        // With no layers the result is all zero, and layers[0] is never read.
        if (n == 0) return new Result(0, 0, 0);
        var box = Box2.Empty;
        for (int i = 0; i < md.NV; i++) box = box.Include(new Vec2(md.X[i], md.Y[i]));
        box = box.Expand(2);
        var settings = new SlicingSettings { NonplanarTolerance = tolerance };
        // Every layer is sectioned through the mesh mapped by the first layer's map.
        var map0 = MappedMesh.Build(md, layers[0].Map, tolerance, ct);
        var loops = Sectioner.Section(map0, layers.Select(l => l.SliceLevel).ToArray(), 0.049, ct, null, out _);
        // slicing + domains in PARALLEL: each layer finds its own printed island; the transfer cascade is sequential.
        var islands = new List<ExPolygon>[n];
        var floorSup = new List<ExPolygon>[n];                          // floats below the layer's floor domain = fold-outs
        var floorList = floor.ToList();
        System.Threading.Tasks.Parallel.For(0, n, new System.Threading.Tasks.ParallelOptions { CancellationToken = ct }, i =>
        {
            var L = layers[i];
            var r = Slicer.ToRegion(loops[i], L, FillMode.Regular);
            if (L.HasDomain && r.Count > 0) r = PolyOpsX.Intersect(r, Slicer.DomainRegion(L, box, settings));
            islands[i] = r;
            // Only graph surfaces with a finite domain minimum get floor support; other slots stay
            // null, which the pattern test at 67 accepts.
            if (L is GraphSurface g && !double.IsNegativeInfinity(g.DomainMinZ) && floorList.Count > 0)
            {   // the min(field,floor) fold-outs: above the field's floor the FLOOR is the safety underside
                var fill = g.Field.RegionAboveZ(g.Level - g.LevelStep, floorZ, box, 0.1);
                floorSup[i] = PolyOpsX.Intersect(floorList, PolyOpsX.Subtract(new List<ExPolygon> { Poly2.Rect(box) }, fill));
            }
        });
        // the floor "surface" is a probe for the first layer's remainder-below criterion
        bool floored = layers[0].Kind == SurfaceKind.Planar;
        // Only a planar first layer gets the floor as printed material below. Otherwise layer 0 is
        // supported only by floorSup, and its islands without it count as floating.
        var printed = floored ? floorList : new List<ExPolygon>();
        ILayerSurface below = floored ? new PlanarSurface(-1, floorZ, layers[0].Thickness) : null;
        double tan = Math.Tan(thresholdDeg * Math.PI / 180.0);
        double unsup = 0, floating = 0;
        for (int idx = 0; idx < n; idx++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = layers[idx];
            // The find: islands already computed in parallel
            var h = Math.Max(1e-6, layer.Thickness);
            var band = Math.Max(0.01, 0.05 * h);                         // numerical smoothing
            // Example: h = 0.2 gives max(0.01, 0.01) = 0.01 mm2; h = 0.4 gives 0.04 mm2.
            var minArea = Math.Max(0.01, 0.25 * h * h);                  // area threshold scales with the layer's height
            var sup = printed.Count > 0 && below != null
                ? (LayerTransfer.Transfer(printed, below, layer) ?? new List<ExPolygon>())
                : new List<ExPolygon>();
            var fs = floorSup[idx];
            if (fs is { Count: > 0 }) sup = PolyOpsX.Union(sup, fs);
            var next = new List<ExPolygon>();
            foreach (var isl in islands[idx])
            {
                var islArea = isl.Area();
                if (islArea < minArea) continue;
                var islN = new List<ExPolygon> { isl };
                // An island touching less than minArea of support counts whole as floating and is
                // not added to next, so it carries nothing in the layer above.
                if (sup.Count == 0 || Poly2.Area(PolyOpsX.Intersect(islN, sup)) < minArea) { floating += islArea; continue; }
                double islTilt = layer.TiltDeg(Poly2.Centroid(islN));
                // Clamped at 0.05 so a near-vertical tilt never shrinks the critical width to
                // zero.
                var scale = Math.Max(0.05, Math.Cos(islTilt * Math.PI / 180.0));   // zone in PERPENDICULAR overhang
                // Widest lip still carried. Example: h = 0.2, threshold 45°, tilt 0 gives 0.2 * 1
                // * 1 * 1.02 + 0.005 = 0.209 mm. Spiral layers skip the tilt scale.
                double critical = h * tan * (layer.Kind == SurfaceKind.Spiral ? 1.0 : scale) * 1.02 + 0.005;
                var band2 = PolyOpsX.Subtract(islN, PolyOpsX.Offset(sup, critical));
                // opening - interior stair asperities are real material, but EDGE reentries are manufacturing noise
                var need = Core.Polygons.PolyOps.Opening(band2, band);
                unsup += need.Where(e => e.Area() >= minArea).Sum(e => e.Area());
                // Islands with unsupported lips are still printed and support the next layer; only
                // the lip area is booked.
                next.Add(isl);                                           // supported islands are printed on this layer
            }
            // printed and below advance together, so the next transfer always maps islands from
            // the surface they were printed on.
            printed = next;
            below = layer;
        }
        return new Result(unsup, floating, n);
    }
}
