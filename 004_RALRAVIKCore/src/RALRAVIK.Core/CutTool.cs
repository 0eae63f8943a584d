using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;

namespace RALRAVIK.Core;

/// <summary>The cutting engine: splits a model object with a plane into
/// upper and lower parts, with optional connector pins or dowel holes.</summary>
public static class CutTool
{
    /// <summary>Cuts the object with the horizontal plane at height <paramref name="z"/>.</summary>
    public static CutObjectResult CutZ(ModelObject obj, double z, CutOptions? options = null) =>
        Cut(obj, new Vec3(0, 0, z), Vec3.UnitZ, options);

    /// <summary>Cuts the object with the plane through <paramref name="planePoint"/>
    /// with normal <paramref name="planeNormal"/>. Each kept side yields one part per
    /// shell (or a single part when shells are not split), placed on the bed.</summary>
    public static CutObjectResult Cut(ModelObject obj, Vec3 planePoint,
        Vec3 planeNormal, CutOptions? options = null)
    {
        var opts = options ?? new CutOptions();
        var result = new CutObjectResult();
        var normal = planeNormal.Normalized();
        // Signed plane offset along the unit normal; a point p lies above when n·p − offset > 0.
        // Example: point (0,0,5) with normal +Z gives offset 5.
        double offset = normal.Dot(planePoint);
        var world = MeshMath.WorldMesh(obj);

        // Connector features are placed once, on the cut section of the whole
        // world mesh, before cutting.
        var belowCaps = new List<MeshCut.CapFeature>();
        var aboveCaps = new List<MeshCut.CapFeature>();
        if (opts.Connectors != CutConnectorType.None)
        {
            // Holes use radius plus clearance so a pin fits. Example: diameter 5 and clearance 0.2
            // give radius 2.5 and lift 2.7.
            double radius = opts.ConnectorDiameter / 2.0, lift = radius + opts.Clearance;
            var raw = opts.ConnectorPositions.Count > 0
                ? opts.ConnectorPositions.Select(p => p - normal * (normal.Dot(p) - offset)).ToList()
                : AutoConnectorPositions(world, planePoint, normal, lift, 2.0);
            // Automatic placement can yield nothing when every region is too small, so the cut
            // still proceeds without connectors.
            if (raw.Count == 0) result.Warnings.Add("no room for connectors on the cut face");
            foreach (var c in raw)
            {
                if (opts.Connectors == CutConnectorType.DowelHoles)
                {
                    // Dowel holes: both halves get an equal recess, where negative depth means
                    // into the part.
                    belowCaps.Add(new MeshCut.CapFeature(c, lift, -opts.ConnectorDepth, opts.ConnectorSegments));
                    aboveCaps.Add(new MeshCut.CapFeature(c, lift, -opts.ConnectorDepth, opts.ConnectorSegments));
                }
                else
                {
                    // Pins: the lower half grows a bare-radius pin, and the upper half gets a hole
                    // that is wider by clearance and deeper by clearance. Example: depth 6 and
                    // clearance 0.2 give a 6.2 deep hole.
                    belowCaps.Add(new MeshCut.CapFeature(c, radius, opts.ConnectorDepth, opts.ConnectorSegments));
                    aboveCaps.Add(new MeshCut.CapFeature(c, lift,
                        -(opts.ConnectorDepth + opts.Clearance), opts.ConnectorSegments));
                }
            }
        }

        var cut = MeshCut.Cut(world, planePoint, normal, cap: true,
            belowFeatures: belowCaps, aboveFeatures: aboveCaps, warnings: result.Warnings);
        if (belowCaps.Count > 0)
        {
            // A candidate is a connector only when both halves built it. When they
            // differ, re-run with the agreed list: fewer pins is better than a
            // dangling hole.
            var both = cut.BuiltBelow.Select(f => f.Center)
                .Where(c => cut.BuiltAbove.Any(a => (a.Center - c).Length < 1e-9)).ToList();
            if (both.Count < cut.BuiltBelow.Count || both.Count < cut.BuiltAbove.Count)
            {
                belowCaps = belowCaps.Where(f => both.Any(c => (c - f.Center).Length < 1e-9)).ToList();
                aboveCaps = aboveCaps.Where(f => both.Any(c => (c - f.Center).Length < 1e-9)).ToList();
                // Warnings are passed as null here so the re-run does not report them a second
                // time.
                cut = MeshCut.Cut(world, planePoint, normal, cap: true,
                    belowFeatures: belowCaps, aboveFeatures: aboveCaps, warnings: null);
            }
            // Only agreed connectors are recorded, and dowel pins are made one per entry.
            result.Connectors.AddRange(both);
        }

        var pieces = new List<(TriangleMesh mesh, bool upper)>();
        // An empty side yields no part even when it is kept.
        if (opts.Keep != CutKeep.Lower && cut.Above.Triangles.Count > 0) pieces.Add((cut.Above, true));
        if (opts.Keep != CutKeep.Upper && cut.Below.Triangles.Count > 0) pieces.Add((cut.Below, false));

        // Non-part volumes (modifiers and the like) in world coordinates, each
        // assigned to the side its surface centroid lies on.
        var extras = obj.Volumes.Where(v => v.Kind != VolumeKind.ModelPart && v.Mesh.Triangles.Count > 0)
            .Select(v => (v, mesh: MeshMath.Transform(v.Mesh, obj.Transform * v.Transform)))
            .Select(x => (x.v, x.mesh, upper: normal.Dot(MeshMath.SurfaceCentroid(x.mesh)) - offset > 0.0))
            .ToList();

        foreach (var (mesh, upper) in pieces)
        {
            var shells = opts.SplitIntoShells ? MeshSplit.SplitShells(mesh, true) : new List<TriangleMesh> { mesh };
            int index = 0;
            foreach (var shell in shells)
            {
                index++;
                // The shell index is appended only when a side splits into several shells, e.g.
                // "Box (upper) 2".
                string name = obj.Name + (upper ? " (upper)" : " (lower)") + (shells.Count <= 1 ? "" : $" {index}");
                var part = new ModelObject
                {
                    Name = name,
                    SourcePath = obj.SourcePath,
                    Printable = obj.Printable,
                    Extruder = obj.Extruder,
                };
                foreach (var kv in obj.Overrides.Values) part.Overrides.Values[kv.Key] = kv.Value;
                part.Volumes.Add(new ModelVolume
                {
                    Name = name,
                    Mesh = shell,
                    Extruder = obj.Volumes.FirstOrDefault(v => v.Kind == VolumeKind.ModelPart)?.Extruder ?? obj.Extruder,
                });
                // The side's extra volumes go with its first shell only.
                if (index == 1)
                {
                    foreach (var (v, extraMesh, _) in extras.Where(e => e.upper == upper))
                    {
                        var volume = new ModelVolume { Name = v.Name, Kind = v.Kind, Mesh = extraMesh, Extruder = v.Extruder };
                        foreach (var kv in v.Overrides.Values) volume.Overrides.Values[kv.Key] = kv.Value;
                        part.Volumes.Add(volume);
                    }
                }
                bool placeOnCut = upper ? opts.PlaceUpperOnCut : opts.PlaceLowerOnCut;
                // The shell is already in world coordinates and part.Transform is not yet set, so
                // this measures the raw shell.
                var partWorld = MeshMath.WorldMesh(part);
                part.Transform = placeOnCut
                    ? LayOnFace.TransformFor(partWorld, upper ? -normal : normal)
                    : Placement.DropToBedDelta(MeshMath.Bounds(partWorld, null));
                result.Parts.Add(part);
            }
        }

        if (opts.Connectors == CutConnectorType.DowelHoles && opts.CreateDowelPins)
        {
            // Each end stops short of its hole bottom by clearance. Example: depth 6 and clearance
            // 0.2 give 11.6.
            double length = 2.0 * opts.ConnectorDepth - 2.0 * opts.Clearance;
            int dowel = 0;
            foreach (var c in result.Connectors)
            {
                result.Dowels.Add(new ModelObject
                {
                    Name = $"{obj.Name} dowel {++dowel}",
                    Volumes = { new ModelVolume
                    {
                        // dowel was already incremented in Name above, so both names carry the
                        // same number.
                        Name = obj.Name + " dowel " + dowel,
                        Mesh = MeshPrimitives.Cylinder(opts.ConnectorDiameter / 2.0, length,
                            opts.ConnectorSegments),
                    } },
                });
            }
        }
        return result;
    }

    /// <summary>Connector positions chosen automatically: per section region,
    /// one grid point (two for regions of at least 600 mm²) as far as possible
    /// from the region's boundary and from each other, and at least
    /// <paramref name="radius"/> + <paramref name="margin"/> from both.</summary>
    public static List<Vec3> AutoConnectorPositions(TriangleMesh world, Vec3 planePoint,
        Vec3 planeNormal, double radius, double margin)
    {
        var n = planeNormal.Normalized();
        double offset = n.Dot(planePoint);
        var (u, v) = Triangulator.Basis(n);
        var positions = new List<Vec3>();
        foreach (var ex in SectionRegions(world, planePoint, n))
        {
            // Regions of 600 mm² or more try for two connectors.
            int wanted = ex.Area() >= 600 ? 2 : 1;
            var rings = new List<Polygon2> { ex.Contour };
            rings.AddRange(ex.Holes);
            double minX = ex.Contour.Points.Min(p => p.X), maxX = ex.Contour.Points.Max(p => p.X);
            double minY = ex.Contour.Points.Min(p => p.Y), maxY = ex.Contour.Points.Max(p => p.Y);
            // A grid of about 60 cells spans the larger extent; a 30 mm region gives a 0.5 mm
            // step. Degenerate regions give step 0 and are skipped.
            double step = Math.Max(maxX - minX, maxY - minY) / 60.0;
            if (step <= 0) continue;
            var picked = new List<Vec2>();
            for (int placed = 0; placed < wanted; placed++)
            {
                double best = -1; Vec2 site = default;
                for (double x = minX + step / 2; x < maxX; x += step)
                for (double y = minY + step / 2; y < maxY; y += step)
                {
                    var q = new Vec2(x, y);
                    if (!Inside(ex, q)) continue;
                    double d = rings.Min(r => DistToRing(q, r));
                    // Subtracting radius and margin makes a second site need 2·(radius+margin)
                    // from the first to pass the check below.
                    foreach (var p in picked) d = Math.Min(d, (q - p).Length - radius - margin);
                    if (d > best) { best = d; site = q; }
                }
                // Stops when no grid point clears the boundary, so a region may get fewer than
                // wanted, or none.
                if (best < radius + margin) break;
                picked.Add(site);
            }
            foreach (var q in picked) positions.Add(n * offset + u * q.X + v * q.Y);
        }
        return positions;
    }

    /// <summary>The cut section as flat polygons in the plane's basis: the
    /// below half's boundary loops that lie on the plane, united.</summary>
    public static List<ExPolygon> SectionRegions(TriangleMesh world, Vec3 planePoint,
        Vec3 planeNormal)
    {
        var n = planeNormal.Normalized();
        var (u, v) = Triangulator.Basis(n);
        var below = MeshCut.Cut(world, planePoint, n, cap: false).Below;
        var topology = new MeshTopology(below);
        var regions = new List<Polygon2>();
        double offset = n.Dot(planePoint);
        foreach (var loop in topology.BoundaryLoops())
        {
            // Open boundary loops off the plane are skipped, using a relative tolerance: offset
            // 200 allows 2e-4.
            if (loop.Any(i => Math.Abs(n.Dot(below.Vertices[i]) - offset) > 1e-6 * Math.Max(1.0, Math.Abs(offset))))
                continue;
            regions.Add(new Polygon2(loop.Select(i => new Vec2(below.Vertices[i].Dot(u), below.Vertices[i].Dot(v)))));
        }
        // The union merges the loops into contours with holes.
        return Polygons.PolyOps.Union(regions, true);
    }

    /// <summary>Even-odd containment of a point in an ex-polygon.</summary>
    static bool Inside(ExPolygon ex, Vec2 point) =>
        InRing(ex.Contour, point) && !ex.Holes.Any(h => InRing(h, point));

    /// <summary>Even-odd containment of a point in one ring.</summary>
    static bool InRing(Polygon2 r, Vec2 q)
    {
        bool inside = false;
        var pts = r.Points;
        for (int i = 0, n = pts.Count, j = n - 1; i < n; j = i++)
        {
            // The half-open Y test counts a vertex crossing once and ensures the divisor is never
            // zero.
            if ((pts[i].Y > q.Y) != (pts[j].Y > q.Y)
                && q.X < (pts[j].X - pts[i].X) * (q.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Distance from the point to a ring's edges.</summary>
    static double DistToRing(Vec2 q, Polygon2 r)
    {
        // An empty ring yields double.MaxValue.
        double best = double.MaxValue;
        var pts = r.Points;
        for (int i = 0, n = pts.Count; i < n; i++)
        {
            var a = pts[i];
            var edge = pts[(i + 1) % n] - a;
            double len2 = edge.Dot(edge);
            // A zero-length edge falls back to the distance to its vertex.
            double tt = len2 > 0 ? Math.Clamp((q - a).Dot(edge) / len2, 0, 1) : 0;
            best = Math.Min(best, (q - (a + edge * tt)).Length);
        }
        return best;
    }
}
