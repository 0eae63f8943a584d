using System;
using System.Collections.Generic;
using System.Linq;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Support;

/// <summary>
/// The first-layer silhouette (objects and supports) that
///  1. becomes the raft / sits directly under it,
///  2. borders the brim, which grows outward from it,
///  3. gets an extruded perimeter outline of its own (the skirt),
///  4. when <c>raft_first_layer_expansion</c> > 0, pushes the raft base further out
///  than the everyday raft (the brim then also clears that expanded base).
///
/// An automatic brim picks outer when <c>height/sqrt(area) > 2</c> or the
/// footprint area is under 60 mm², else none.
/// </summary>
internal sealed class AdhesionInput
{
    /// <summary>The raft / first-layer footprint (z = first layer), all objects.</summary>
    public List<ExPolygon> FirstLayer =>
        FirstLayerByObject.Count == 1
            ? FirstLayerByObject[0]
            : PolyOps.Union(FirstLayerByObject.SelectMany(x => x));

    /// <summary>
    /// The first-layer footprint, one entry per object.
    /// </summary>
    public List<List<ExPolygon>> FirstLayerByObject { get; } = [];

    /// <summary>Support footprint at the first layer (empty without supports).</summary>
    public List<ExPolygon> Support0 { get; set; } = [];

    /// <summary>True when the supports are tree supports.</summary>
    public bool Support0IsTree { get; set; }

    /// <summary>XY silhouette of all layers, for the draft shield.</summary>
    public List<ExPolygon> AllLayersXY { get; set; } = [];

    /// <summary>Top of the tallest object, for the automatic brim.</summary>
    public double ObjectTopZ { get; set; }
}

internal static class AdhesionBuilder
{
    /// <summary>
    /// Skirt + brim around the first-layer silhouette. Returns the extrusion paths;
    /// fills <paramref name="rep"/> (areas etc.) as a side effect.
    /// </summary>
    public static List<ExtrusionPath> SkirtAndBrim(SupportConfig c, AdhesionInput inp,
        List<ExPolygon> raftBase, double z, AdhesionReport rep)
    {
        var paths = new List<ExtrusionPath>();
        var w = c.LineWidth;
        var H = c.FirstLayerHeight;
        var raw = inp.FirstLayer;
        var reference = PolyOps.Union(raw, inp.Support0);
        if (reference.Count == 0) return paths;
        var brimmed = new List<ExPolygon>();               // everything needing brim clearance
        // An existing raft base is preferred so the brim grows around the expanded first raft
        // layer rather than the bare parts.
        var brimBase = raftBase.Count > 0 ? raftBase : raw; // where the outer brim grows from

        // ---------- brim ----------
        var brimType = c.Brim;
        if (c.AutoBrim)
        {
            var area = PolyOps.Area(brimBase);
            // The 1e-6 floor keeps an empty footprint from dividing by zero. For example, a part
            // 40 mm tall on 100 mm² gives 40/10 = 4, which is above 2, so it gets an outer brim.
            double slenderness = inp.ObjectTopZ / Math.Sqrt(Math.Max(1e-6, area));
            brimType = slenderness > 2.0 || area < 60.0 ? BrimType.Outer : BrimType.None;
            rep.Notes.Add($"auto brim: footprint {area:0} mm², height/sqrt(area) {slenderness:0.##}" +
                          $" -> {(brimType == BrimType.None ? "no brim" : "outer brim")}");
        }

        if (brimType != BrimType.None && c.BrimWidth > 0 && brimBase.Count > 0)
        {
            // the outer brim grows from the outlines without their holes
            var gappedGeom = Geo2.Grow(brimBase, c.BrimGap, JoinStyle.Miter);
            // Only the contours are kept, so the outer brim grows from the outlines and ignores
            // their holes.
            var brimLow = brimBase.Select(e => new ExPolygon { Contour = e.Contour }).ToList();

            bool outerPart = brimType is BrimType.Outer or BrimType.OuterAndInner;
            bool innerPart = brimType is BrimType.Inner or BrimType.OuterAndInner;
            var brim = new List<ExPolygon>();

            if (outerPart)
                brim.AddRange(PolyOps.Difference(Geo2.Grow(brimLow, c.BrimGap + c.BrimWidth, JoinStyle.Miter),
                    Geo2.Grow(brimLow, c.BrimGap, JoinStyle.Miter)));

            if (innerPart) // holes of parts standing on the bed
            {
                var holes = brimBase.SelectMany(e => e.Holes)
                    .Select(hh => new Polygon2(hh.Points)).ToList();
                // Reversing a hole's winding lets it act as a contour, so a negative grow shrinks
                // into the hole. The inner band lies between BrimGap and BrimGap + BrimWidth from
                // the hole edge.
                foreach (var h in holes) h.Points.Reverse(); // outline them instead
                var inner = holes.Select(hh => new ExPolygon { Contour = hh }).ToList();
                if (inner.Count > 0)
                    brim.AddRange(PolyOps.Difference(Geo2.Grow(inner, -c.BrimGap, JoinStyle.Miter),
                        Geo2.Grow(inner, -c.BrimGap - c.BrimWidth, JoinStyle.Miter)));
            }

            // brim "ears": pointed corners of the first layer grow circles where they meet material
            if (brimType == BrimType.Ears)
            {
                // ears are detected on the outlines simplified to 1/4 of the
                // detection length, so near-collinear vertices do not read as ears
                var earsRef = PolyOps.Simplify(brimLow,
                    Math.Max(0.01, c.BrimEarsDetectionLength / 4.0));
                var circles = new List<Polygon2>();
                foreach (var expoly in earsRef)
                {
                    var pts = expoly.Contour.Points;
                    int count = pts.Count;
                    for (int i = 0; i < count; i++)
                    {
                        var prev = pts[(i + count - 1) % count];
                        var cur = pts[i];
                        var next = pts[(i + 1) % count];
                        var u = prev - cur;
                        var v = next - cur;
                        if (u.Length < 1e-6 || v.Length < 1e-6) continue;
                        // A positive cross product is a left turn, so this reads vertices as
                        // convex only for counterclockwise contours. The angle is measured between
                        // the two edges at the vertex, so a sharper corner gives a smaller angle.
                        bool convex = (cur - prev).Cross(next - cur) > 0;
                        double ang = Math.Acos(Math.Clamp(u.Normalized().Dot(v.Normalized()), -1, 1)) * 180.0 / Math.PI;
                        if (convex && ang <= c.BrimEarsMaxAngle)
                            circles.Add(Geo2.Circle(cur, c.BrimWidth + c.BrimGap, 32));
                    }
                }
                if (circles.Count > 0)
                    brim.AddRange(PolyOps.Difference(
                        PolyOps.Intersection(PolyOps.Union(circles, false), Geo2.Grow(brimLow, c.BrimGap + c.BrimWidth, JoinStyle.Round)),
                        gappedGeom));
                rep.Notes.Add($"brim ears: {circles.Count} corners at or below {c.BrimEarsMaxAngle:0}°");
            }

            brim = PolyOps.Union(brim);
            // With a raft, the supports stand on the raft base the brim surrounds, so no clearance
            // is cut.
            if (inp.Support0.Count > 0 && raftBase.Count == 0)       // no raft: keep clear of the supports
                brim = PolyOps.Difference(brim, Geo2.Grow(inp.Support0, c.BrimGap, JoinStyle.Miter));

            var target = brim;
            // The 1e-9 absorbs rounding, so 1.2 / 0.4 = 2.9999… still gives 3 loops. At least one
            // loop is kept when the width is below a line width.
            int loops = (int)Math.Floor(c.BrimWidth / w + 1e-9);
            foreach (var pts in Fill.Concentric(target, w / 2.0, w, Math.Max(1, loops)))
                if (pts.Points.Count >= 3) paths.Add(Fill.Path(pts.Points, z, true, PathRole.BrimAdhesion,
                    w, H, c.FirstLayerSpeed));
            rep.BrimAreaMm2 = PolyOps.Area(target);
            rep.BrimArea.AddRange(target);
            // The loop count comes from the largest brim island alone, filled without a loop
            // limit.
            rep.BrimLoops = target.Count == 0 ? 0 :
                Fill.Concentric([target.OrderByDescending(e => e.Area()).First()],
                    w / 2.0, w, int.MaxValue).Count;
            brimmed = brim;
        }

        // ---------- tree auto-brim ----------
        // Add a short round brim around each tree support column at z 0,
        // kept clear of the first layer and the brim. Skipped when a raft
        // exists.
        if (inp.Support0IsTree && c.TreeAutoBrim && c.TreeBrimWidth > 0 &&
            inp.Support0.Count > 0 && raftBase.Count == 0)
        {
            var tree = new List<ExPolygon>();
            foreach (var poly in inp.Support0)
            {
                // The radius is the column's equivalent diameter, held between the line width and
                // TreeBrimWidth. For example, a 3.14 mm² column has a 2 mm diameter, so with w =
                // 0.4 and TreeBrimWidth 3 the radius is 2.
                double r = Math.Min(c.TreeBrimWidth, Math.Max(w,
                    2.0 * Math.Sqrt(poly.Area() / Math.PI)));
                tree.AddRange(PolyOps
                    .Difference(Geo2.Grow([poly], r, JoinStyle.Round), [poly]));
            }
            var treeArea = PolyOps.Difference(PolyOps.Union(tree),
                Geo2.Grow(raw.Concat(brimmed), c.BrimGap + w / 2.0, JoinStyle.Miter));
            foreach (var pts in Fill.Concentric(treeArea, w / 2.0, w, int.MaxValue))
                if (pts.Points.Count >= 3) paths.Add(Fill.Path(pts.Points, z, true, PathRole.BrimAdhesion,
                    w, H, c.FirstLayerSpeed));
            rep.TreeBrimAreaMm2 = PolyOps.Area(treeArea);
            // The tree brim joins the brimmed area so the skirt later rings it too.
            brimmed = PolyOps.Union(brimmed, treeArea);
        }

        // ---------- skirt ----------
        if (c.SkirtLoops > 0)
        {
            // a per-object skirt rings each object's own first layer
            List<List<ExPolygon>> skirtRings;
            if (c.SkirtPerObject && inp.FirstLayerByObject.Count > 1)
                skirtRings = inp.FirstLayerByObject;
            else
                skirtRings = [reference];

            // An enabled draft shield rises to the tallest object. For example, a 20 mm top with
            // 0.2 mm layers gives ceil(99) + 1 = 100 layers. Other non-disabled modes keep
            // SkirtHeight but still ring every layer's silhouette.
            int skirtHeight = c.DraftShield == DraftShield.Enabled
                ? Math.Max(1, (int)Math.Ceiling((inp.ObjectTopZ - H) / c.LayerHeight) + 1)
                : c.SkirtHeight;
            var skirtPolys = new List<Polygon2>();
            double skirtLen = 0;
            foreach (var ring in skirtRings)
            {
                var ringReference = ring.Concat(brimmed).Concat(raftBase);
                // a single ring takes in the supports too, per-object rings keep them out
                if (skirtRings.Count == 1)
                    ringReference = ringReference.Concat(inp.Support0);
                // draft shield rings every layer's silhouette, not only the first
                if (c.DraftShield != DraftShield.Disabled)
                    ringReference = ringReference.Concat(inp.AllLayersXY);
                // A convex hull is taken, so the skirt bridges concave notches instead of
                // following them.
                var pts = Geo2.Hull(ringReference.SelectMany(e => e.Contour.Points));
                if (pts.Count < 3) continue;
                var skirt = new List<ExPolygon> { new() { Contour = new(pts) } };
                const int MaxSkirtLoops = 1000;     // guard against a degenerate span
                // Loops continue past SkirtLoops until MinSkirtLength is reached. skirtLen
                // accumulates across rings, so later rings may need fewer extra loops. The 1000
                // cap stops the loop when a ring adds no length.
                for (int k = 0; k < MaxSkirtLoops && (k < c.SkirtLoops || skirtLen < c.MinSkirtLength); k++)
                {
                    // The first loop's centre line lies SkirtDistance + w/2 from the hull, so its
                    // edge clears the hull by SkirtDistance. Each further loop adds one line
                    // width.
                    var grown = Geo2.Grow(skirt, c.SkirtDistance + w / 2.0 + k * w, JoinStyle.Round);
                    foreach (var g in grown) { skirtPolys.Add(g.Contour); skirtLen += Perimeter(g.Contour); }
                }
            }
            for (int l = 0; l < skirtHeight; l++)
            {
                // Every skirt layer repeats the same loops, stacked from the first-layer z.
                double sz = z + l * c.LayerHeight;
                double h = l == 0 ? H : c.LayerHeight;
                foreach (var loop in skirtPolys)
                    paths.Add(Fill.Path(loop.Points, sz, true, PathRole.Skirt, w, h,
                        l == 0 ? c.FirstLayerSpeed : c.Speed));
            }
            rep.SkirtLoops = skirtPolys.Count;
            rep.SkirtLengthMm = skirtLen;
            rep.SkirtLayers = skirtHeight;
        }

        // skirt first, then brim
        return paths.OrderBy(p => p.Points.Count > 0 ? p.Points[0].P.Z : 0)
            .ThenBy(p => p.Role == PathRole.Skirt ? 0 : 1).ToList();
    }

    // ------------------------------------------------------------------
    // Raft
    // ------------------------------------------------------------------

    /// <returns> per-layer (z, height, paths) for every raft layer. </returns>
    public static List<(double Z, double H, List<ExtrusionPath> Paths)> Raft(
        SupportConfig c, AdhesionInput inp, AdhesionReport rep, out List<ExPolygon> raftBase)
    {
        var layers = new List<(double, double, List<ExtrusionPath>)>();
        raftBase = [];
        var support = PolyOps.Union(inp.FirstLayer, inp.Support0);
        // With no layers or no footprint, raftBase stays empty, and SkirtAndBrim reads that as
        // having no raft.
        if (c.RaftLayers <= 0 || support.Count == 0) return layers;

        var w = c.LineWidth;
        var H = c.FirstLayerHeight;
        var bed = Geo2.Grow(support, c.RaftExpansion, JoinStyle.Round);
        // the first raft layer extends further out;
        // the brim then also surrounds this expanded base
        raftBase = Geo2.Grow(support,
            c.RaftExpansion + c.RaftFirstLayerExpansion, JoinStyle.Round);
        // The clamp keeps at least layer 0 as a base layer. Together with l > 0, the first layer
        // is never solid interface.
        int interfaceLayers = Math.Clamp(c.InterfaceTop, 0, c.RaftLayers - 1);

        for (int l = 0; l < c.RaftLayers; l++)
        {
            double z = H + l * c.LayerHeight;
            double h = l == 0 ? H : c.LayerHeight;
            var paths = new List<ExtrusionPath>();
            bool solid = l >= c.RaftLayers - interfaceLayers && l > 0;
            if (l == 0)
            {
                // first raft layer: fat, widely spaced lines
                double lw = 1.5 * w;
                // Line spacing is the fat width divided by the density. For example, w = 0.4 gives
                // lw = 0.6, and a density of 0.5 gives 1.2 mm spacing.
                Fill.Emit(paths, raftBase, FillPattern.Rectilinear,
                    c.AngleDeg + 45, lw / c.RaftFirstLayerDensity, z, PathRole.RaftBase, lw, h,
                    c.FirstLayerSpeed, l);
            }
            else if (solid)
            {
                // Interface layers alternate 0° and 90° so adjacent layers cross.
                Fill.Emit(paths, bed, FillPattern.Rectilinear, c.AngleDeg + (l % 2 == 0 ? 0 : 90),
                    c.InterfacePitch, z, PathRole.SupportInterface, w, h, c.InterfaceSpeed, l);
            }
            else
            {
                // Base layers alternate +45° and −45° relative to AngleDeg.
                Fill.Emit(paths, bed, FillPattern.Rectilinear, c.AngleDeg + (l % 2 == 0 ? 45 : -45),
                    c.BasePitch, z, PathRole.RaftBase, w, h, c.Speed, l);
            }
            layers.Add((z, h, paths));
        }
        rep.RaftLayers = c.RaftLayers;
        rep.RaftTopZ = c.RaftTopZ;
        rep.PartLiftZ = c.BedZ;
        rep.Notes.Add($"raft: {c.RaftLayers} layers, top at z {c.RaftTopZ:0.###}; " +
                      $"the part's surfaces start at z {c.BedZ:0.###} (raft top + raft_contact_distance {c.RaftContactDistance})");
        return layers;
    }

    private static double Perimeter(Polygon2 p)
    {
        double s = 0;
        for (int i = 0; i < p.Points.Count; i++)
            s += (p.Points[i] - p.Points[(i + 1) % p.Points.Count]).Length;
        return s;
    }
}
