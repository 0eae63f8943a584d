/*
 * Checks the analysis service on meshes and sliced models built by hand, so each expected number
 * can be worked out from the shapes. Cfg makes a config from key/value pairs. Prism and Bracket
 * make closed meshes, SlicedBox makes a layered toolpath model without running a slicer, and
 * BedContact measures how much of a mesh rests on the bed. The tests cover the estimate,
 * auto-orientation, strength, thin features, the sequential plan and the overhang heatmap.
 */
using RALRAVIK.Analysis;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using Xunit;

namespace RALRAVIK.Tests;

public class AnalysisTests
{
    static readonly IAnalysis Analysis = new AnalysisService();

    /// <summary>
    /// A config named "test" that holds only the given pairs; Cfg() with no pairs sets no values at
    /// all.
    /// </summary>
    static ConfigSet Cfg(params (string Key, object Value)[] values)
    {
        var c = new ConfigSet("test");
        foreach (var (k, v) in values) c.Set(k, v);
        return c;
    }

    /// <summary>A prism: the (x, z) outline (star-shaped from its first point, counter-clockwise) extruded along Y.</summary>
    static TriangleMesh Prism(IReadOnlyList<Vec2> xz, double depth)
    {
        var m = new TriangleMesh();
        int n = xz.Count;
        // Vertices 0..n-1 form the outline at y = 0 and n..2n-1 the same outline at y = depth; the
        // outline's second coordinate becomes Z.
        foreach (var y in new[] { 0.0, depth }) foreach (var p in xz) m.Vertices.Add(new Vec3(p.X, y, p.Y));
        // Both caps are fans from vertex 0, which is why the outline must be star-shaped from its
        // first point. The far cap lists i + 1 before i, so its winding is reversed. A six-point
        // outline gives 4 triangles per cap.
        for (int i = 1; i < n - 1; i++) { m.Triangles.Add((0, i, i + 1)); m.Triangles.Add((n, n + i + 1, n + i)); }
        // Two triangles per outline edge i to j, and j wraps to 0 on the last edge. Six points
        // give 12 side triangles, so 20 triangles in all.
        for (int i = 0; i < n; i++) { int j = (i + 1) % n; m.Triangles.Add((i, n + j, j)); m.Triangles.Add((i, n + i, n + j)); }
        return m;
    }

    /// <summary>An L bracket 40 x 20 mm: a 4 mm base along X and a 4 mm upright 34 mm high.</summary>
    static TriangleMesh Bracket() => Prism([new(0, 0), new(40, 0), new(40, 4), new(4, 4), new(4, 34), new(0, 34)], 20);

    /// <summary>A box sliced into planar layers of 0.2 mm: one closed wall loop per layer and, when solid, lines
    /// 0.45 mm apart inside it, along X and Y on alternate layers.</summary>
    static SlicedModel SlicedBox(double size, bool solid = false)
    {
        var model = new SlicedModel();
        // Layer l has its top at z = 0.2 (l + 1), and layers are added while l * 0.2 < size, so
        // there are about size / 0.2 of them.
        for (int l = 0; l * 0.2 < size; l++)
        {
            double z = 0.2 * (l + 1);
            var layer = new LayerToolpaths { Surface = new PlanarLayer(l, z, 0.2) };
            // On odd layers x and y swap, so the infill lines run along X on even layers and along
            // Y on odd ones. The wall square stays the same but is traced the other way round.
            PathPoint P(double x, double y) => l % 2 == 0 ? new(new Vec3(x, y, z), Vec3.UnitZ) : new(new Vec3(y, x, z), Vec3.UnitZ);
            var wall = new ExtrusionPath { Role = PathRole.ExternalPerimeter, Closed = true, Width = 0.45, Height = 0.2, ObjectIndex = 0 };
            wall.Points.AddRange([P(0, 0), P(size, 0), P(size, size), P(0, size)]);
            layer.Paths.Add(wall);
            // Lines start at y = 0.45 and step by 0.45 while y < size - 0.2, and each spans x from
            // 0.45 to size - 0.45. For size 10 that gives 21 lines, at y = 0.45 up to 9.45.
            for (double y = 0.45; solid && y < size - 0.2; y += 0.45)
            {
                var line = new ExtrusionPath { Role = PathRole.SolidInfill, Width = 0.45, Height = 0.2, ObjectIndex = 0 };
                line.Points.AddRange([P(0.45, y), P(size - 0.45, y)]);
                layer.Paths.Add(line);
            }
            model.Layers.Add(layer);
        }
        return model;
    }

    /// <summary>
    /// Sums the area of the triangles whose three vertices all lie within 1e-6 of the lowest Z,
    /// which is the face area that touches the bed.
    /// </summary>
    static double BedContact(TriangleMesh m)
    {
        double z0 = m.Vertices.Min(v => v.Z);
        return Enumerable.Range(0, m.Triangles.Count)
            .Where(t => m.Vertices[m.Triangles[t].A].Z < z0 + 1e-6 && m.Vertices[m.Triangles[t].B].Z < z0 + 1e-6 && m.Vertices[m.Triangles[t].C].Z < z0 + 1e-6)
            .Sum(m.Area);
    }

    [Fact]
    public void EstimateOfASlicedBoxGrowsWithTheBox()
    {
        // From the cost assertion below, filament_cost works as a price per kilogram: cost = grams
        // / 1000 * 20.
        var cfg = Cfg(("filament_diameter", 1.75), ("filament_cost", 20));
        var small = SlicedBox(20);
        var e20 = Analysis.Estimate(small, new MotionResult(), cfg);
        var e40 = Analysis.Estimate(SlicedBox(40), new MotionResult(), cfg);

        // The expected filament length is the extruded volume divided by the cross-section of 1.75
        // mm filament, about 2.405 mm².
        double mm3 = small.Layers.Sum(l => l.Paths.Sum(p => p.Volume()));
        Assert.Equal(mm3 / (Math.PI * 1.75 * 1.75 / 4), e20.FilamentMm, 6);
        Assert.Equal(e20.FilamentG / 1000 * 20, e20.Cost, 9);
        Assert.True(e20.TimeS > 0 && e20.FilamentG > 0);
        // The 40 mm box has twice the layers and wall loops twice as long, so its filament is
        // exactly 4 times as much and its time well over 3 times.
        Assert.True(e40.TimeS > 3 * e20.TimeS, $"{e40.TimeS} vs {e20.TimeS}");
        Assert.Equal(4 * e20.FilamentMm, e40.FilamentMm, 6);
        Assert.True(e40.Cost > e20.Cost);
    }

    [Fact]
    public void EstimateTakesTheTimeOfATimedMotionPlan()
    {
        // With poses present, the estimate must take its time from the motion plan rather than
        // from the box. That gives 500 s in total, all booked to the ExternalPerimeter role of the
        // extruding pose.
        var motion = new MotionResult();
        motion.Poses.Add(new MachinePose(0, 0, 0.2, 0, 0, 0, 0, PathRole.Travel, false));
        motion.Poses.Add(new MachinePose(20, 0, 0.2, 0, 0, 1, 500, PathRole.ExternalPerimeter, true) { Layer = 0 });
        var e = Analysis.Estimate(SlicedBox(20), motion, Cfg());
        Assert.Equal(500, e.TimeS, 9);
        Assert.Equal(500, e.TimeByRole[PathRole.ExternalPerimeter], 9);
    }

    [Fact]
    public void AutoOrientLaysAnAskewBracketOnALargeFlatFace()
    {
        // The bracket is shifted and then turned 1.1 rad about a tilted axis; the assertion below
        // confirms that almost no area sits at the lowest Z.
        var askew = Transform3.Rotation(new Vec3(1, 2, 0.5).Normalized(), 1.1) * Transform3.Translation(new Vec3(-20, -10, -17));
        var mesh = Bracket().Transformed(askew);
        Assert.True(BedContact(mesh) < 1);

        var placed = mesh.Transformed(Analysis.AutoOrient(mesh, Cfg()));
        // 680 mm² is the 34 x 20 back of the upright, and the 800 mm² base also passes. Lying on
        // either leaves no overhang.
        Assert.True(BedContact(placed) >= 680 - 1e-6, $"contact {BedContact(placed)}");
        var heat = new AnalysisService().OverhangHeatmap(placed, Cfg());
        Assert.Equal(0, heat.OverhangAreaMm2, 6);
    }

    [Fact]
    public void StrengthOfPlanarLayersIsWeakestAcrossTheLayers()
    {
        // The layers stack along Z, so a load along Z pulls across the layer bonds. Here index 2
        // of DirectionalStrengthMPa is taken as the Z strength and must be the lowest.
        var r = Analysis.Strength(SlicedBox(10, solid: true), MeshPrimitives.Box(new Vec3(0, 0, 0), new Vec3(10, 10, 10)), Cfg());
        Assert.True(Math.Abs(r.WeakestLoadDirection!.Value.Z) > 0.9, $"weakest {r.WeakestLoadDirection}");
        Assert.True(r.DirectionalStrengthMPa[2] < r.DirectionalStrengthMPa[0] && r.DirectionalStrengthMPa[2] < r.DirectionalStrengthMPa[1]);
        Assert.Equal(r.WeakestStrengthMPa, r.DirectionalStrengthMPa.Min(), 6);
    }

    [Fact]
    public void StrengthLeavesOutSkirtAndWipeTower()
    {
        var mesh = MeshPrimitives.Box(new Vec3(0, 0, 0), new Vec3(10, 10, 10));
        var plain = Analysis.Strength(SlicedBox(10, solid: true), mesh, Cfg());
        var withExtras = SlicedBox(10, solid: true);
        foreach (var (layer, i) in withExtras.Layers.Select((l, i) => (l, i)))
        {
            var z = 0.2 * (i + 1);
            // A wipe tower goes on every layer and a skirt on the first layer only, both away from
            // the box. The strength must come out exactly the same as without them.
            var tower = new ExtrusionPath { Role = PathRole.WipeTower, Closed = true, Width = 0.45, Height = 0.2, Tool = 0 };
            tower.Points.AddRange([new(new Vec3(40, 0, z), Vec3.UnitZ), new(new Vec3(60, 0, z), Vec3.UnitZ), new(new Vec3(60, 20, z), Vec3.UnitZ)]);
            layer.Paths.Add(tower);
            if (i > 0) continue;
            var skirt = new ExtrusionPath { Role = PathRole.Skirt, Closed = true, Width = 0.45, Height = 0.2 };
            skirt.Points.AddRange([new(new Vec3(-5, -5, z), Vec3.UnitZ), new(new Vec3(15, -5, z), Vec3.UnitZ), new(new Vec3(15, 15, z), Vec3.UnitZ), new(new Vec3(-5, 15, z), Vec3.UnitZ)]);
            layer.Paths.Add(skirt);
        }
        var r = Analysis.Strength(withExtras, mesh, Cfg());
        Assert.Equal(plain.DirectionalStrengthMPa, r.DirectionalStrengthMPa);
    }

    [Fact]
    public void ThinFeaturesFindTheThinWallAndPinButNotTheBlock()
    {
        // Only the 0.3 mm wall and pin are thinner than the 0.4 mm nozzle; the block is 10 mm in
        // every direction.
        var mesh = MeshMath.Merge([
            MeshPrimitives.Box(new Vec3(0, 0, 0), new Vec3(0.3, 20, 10)),       // 0.3 mm wall
            MeshPrimitives.Box(new Vec3(10, 0, 0), new Vec3(10.3, 0.3, 10)),    // 0.3 x 0.3 mm pin
            MeshPrimitives.Box(new Vec3(20, 0, 0), new Vec3(30, 10, 10))]);     // 10 mm block
        var report = new AnalysisService().ThinFeatures(mesh, Cfg(("nozzle_diameter", 0.4)));

        Assert.Equal(0.4, report.LimitMm);
        Assert.Equal(2, report.Features.Count);
        var wall = report.Features.Single(f => f.Kind == ThinFeatureKind.Bridge);
        Assert.Equal(0.3, wall.SizeMm, 6);
        // The wall's thin area is its two 20 x 10 faces, and the pin's is its four 0.3 x 10 sides.
        Assert.Equal(2 * 20 * 10, wall.AreaMm2, 6);
        Assert.True((wall.Centroid - new Vec3(0.15, 10, 5)).Length < 1e-9);
        var pin = report.Features.Single(f => f.Kind == ThinFeatureKind.FreeWire);
        Assert.Equal(0.3, pin.SizeMm, 6);
        Assert.Equal(4 * 0.3 * 10, pin.AreaMm2, 6);
        // A 0.25 mm limit set by analysis_min_gap is below both 0.3 mm sizes, so nothing is
        // reported.
        Assert.Empty(new AnalysisService().ThinFeatures(mesh, Cfg(("analysis_min_gap", 0.25))).Features);
    }

    [Fact]
    public void SequentialPlanOfTwoObjectsDependsOnTheirHeightUnderTheHead()
    {
        // Two 20 x 20 boxes stand at x -30..-10 and 10..30, leaving a 20 mm gap between them.
        static Scene Plate(double height)
        {
            var scene = new Scene();
            foreach (var x in new[] { -30.0, 10.0 })
            {
                var o = new ModelObject { Name = $"box{x}" };
                o.Volumes.Add(new ModelVolume { Mesh = MeshPrimitives.Box(new Vec3(x, -10, 0), new Vec3(x + 20, 10, height)) });
                scene.Objects.Add(o);
            }
            return scene;
        }
        var service = new AnalysisService();

        var low = service.SequentialPlan(Plate(15));
        Assert.True(low.Printable);
        Assert.Equal(2, low.Order.Count);
        Assert.Empty(low.Conflicts);

        // At 30 mm the boxes reach the head body named "head: disc r40", whose bottom sits 25 mm
        // up, and the radius profile ends at that same height.
        var tall = service.SequentialPlan(Plate(30));
        Assert.False(tall.Printable);
        Assert.Contains(tall.Conflicts, c => c.Body == "head: disc r40" && c.BodyBottomMm == 25);
        Assert.Equal(25, tall.RadiusProfile[^1].HMm);
    }

    [Fact]
    public void OverhangHeatmapCountsTheUndersideOfTheArm()
    {
        // the bracket upside down: the upright stands on the bed and the 36 x 20 mm arm overhangs at the top
        var mesh = Bracket().Transformed(Transform3.Rotation(Vec3.UnitX, Math.PI));
        var service = new AnalysisService();

        var planar = service.OverhangHeatmap(mesh, Cfg(("slicing_mode", "planar")));
        // 36 x 20 is the arm's underside: the 40 mm base minus the 4 mm upright, times the 20 mm
        // depth. None of it is supported, so all of it remains residual. The 4 x 20 top of the
        // upright is the only area on the bed.
        Assert.Equal(36 * 20, planar.OverhangAreaMm2, 6);
        Assert.Equal(36 * 20, planar.ResidualAreaMm2, 6);
        Assert.Equal(4 * 20, Enumerable.Range(0, planar.AreaMm2.Length).Where(i => planar.OnBed[i]).Sum(i => planar.AreaMm2[i]), 6);

        var upright = service.OverhangHeatmap(Bracket(), Cfg(("slicing_mode", "planar")));
        Assert.Equal(0, upright.OverhangAreaMm2, 6);
    }
}
