/*
 * Checks the toolpath generator on hand-built layer stacks, apart from one test that first runs
 * the conical slicing pipeline on a cone. Planes makes n flat surfaces h apart, Stack pairs each
 * with the islands a callback returns under one object id, and Run turns key/value pairs into a
 * process config and returns the generated SlicedModel. The tests then read paths by role from its
 * Layers and measure them: Inset gives a point's distance in from the 20 mm box outline, and
 * Fraction turns extruded volume into the filled share of the paths' bounding box.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Toolpath;
using Xunit;
using Plane = RALRAVIK.Engine.Fallbacks.PlanarSurface;

namespace RALRAVIK.Tests;

public class ToolpathTests
{
    /// <summary>
    /// Corners run counter-clockwise from (x0, y0) when x1 &gt; x0 and y1 &gt; y0.
    /// </summary>
    static ExPolygon Rect(double x0, double y0, double x1, double y1) =>
        new() { Contour = new Polygon2([new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)]) };

    /// <summary>
    /// Layer i's plane sits at (i + 1) × h with thickness h.
    /// </summary>
    static List<ILayerSurface> Planes(int n, double h = 0.2) =>
        Enumerable.Range(0, n).Select(i => (ILayerSurface)new Plane(i, (i + 1) * h, h)).ToList();

    /// <summary>
    /// The callback gets the layer index, so a stack can change shape with height; every layer
    /// shares the given object id.
    /// </summary>
    static List<LayerSlice> Stack(IReadOnlyList<ILayerSurface> planes, Guid id, Func<int, IEnumerable<ExPolygon>> islands)
    {
        var list = new List<LayerSlice>();
        for (int i = 0; i < planes.Count; i++)
        {
            var s = new LayerSlice { Surface = planes[i], ObjectId = id };
            s.Islands.AddRange(islands(i));
            list.Add(s);
        }
        return list;
    }

    /// <summary>
    /// A square of the given size centred on the origin, the same on every layer.
    /// </summary>
    static List<LayerSlice> Box(int layers, double size = 20) =>
        Stack(Planes(layers), Guid.NewGuid(), _ => [Rect(-size / 2, -size / 2, size / 2, size / 2)]);

    static SlicedModel Run(IReadOnlyList<LayerSlice> slices, params (string Key, object Value)[] kv)
    {
        var c = new ConfigSet("process");
        foreach (var (k, v) in kv) c.Set(k, v);
        IToolpathGenerator g = new ToolpathGenerator();
        return g.Generate(slices, c, NullProgress.Instance);
    }

    static IEnumerable<ExtrusionPath> Role(LayerToolpaths l, params PathRole[] roles) => l.Paths.Where(p => roles.Contains(p.Role));

    /// <summary>
    /// An n-sided regular polygon, 96 sides by default, laid out counter-clockwise.
    /// </summary>
    static ExPolygon Circle(double cx, double cy, double r, int n = 96) =>
        new() { Contour = new Polygon2(Enumerable.Range(0, n).Select(k => new Vec2(cx + r * Math.Cos(2 * Math.PI * k / n), cy + r * Math.Sin(2 * Math.PI * k / n)))) };

    /// <summary>Distance of a point inside the 20 mm box from the box outline.</summary>
    static double Inset(Vec2 p, double half = 10) => half - Math.Max(Math.Abs(p.X), Math.Abs(p.Y));

    /// <summary>Extruded volume over the box of the paths' points times the layer height: the filled fraction.</summary>
    static double Fraction(List<ExtrusionPath> paths, double h = 0.2)
    {
        var pts = paths.SelectMany(p => p.Points).Select(q => q.P).ToList();
        // E.g. 20 % infill in a 30 mm square, about 0.2. Max and Min throw if the paths have no
        // points.
        return paths.Sum(p => p.Volume()) / ((pts.Max(q => q.X) - pts.Min(q => q.X)) * (pts.Max(q => q.Y) - pts.Min(q => q.Y)) * h);
    }

    [Fact]
    public void RegistryBindsTheToolpathGenerator()
    {
        // Exactly one binding must target IToolpathGenerator, or Single throws.
        var b = new RALRAVIK.Engine.ModuleRegistry().Bindings.Single(b => b.Interface == typeof(IToolpathGenerator));
        Assert.Equal(typeof(ToolpathGenerator), b.Implementation);
        Assert.False(b.IsFallback);
    }

    [Theory]
    [InlineData(3)]
    public void WallsFollowTheConfiguredCount(int walls)
    {
        var layer = Run(Box(10), ("perimeters", walls)).Layers[5];
        var outer = Role(layer, PathRole.ExternalPerimeter).ToList();
        Assert.Single(outer);
        // Layer 5 is chosen as a middle layer of the 10.
        Assert.All(outer[0].Points, q => Assert.Equal(0.21, Inset(q.P.XY), 2));       // half the 0.42 outer width inside
        // Each inner wall is reduced to its mean inset, rounded to 0.01, so that distinct walls
        // give distinct values.
        var inner = Role(layer, PathRole.Perimeter).Select(p => Math.Round(p.Points.Average(q => Inset(q.P.XY)), 2)).OrderBy(d => d).ToList();
        Assert.Equal(walls - 1, inner.Count);
        Assert.Equal(walls - 1, inner.Distinct().Count());
        // The 0.42 and 0.45 widths average 0.435. Taking off the 0.2 × (1 − π/4) ≈ 0.043 overlap
        // of rounded beads gives ≈ 0.392, so the first inner wall sits at ≈ 0.602.
        if (walls > 1) Assert.Equal(0.21 + (0.42 + 0.45) / 2 - 0.2 * (1 - Math.PI / 4), inner[0], 2);   // one flow spacing in
    }

    [Theory]
    [InlineData("rectilinear", 20)]
    [InlineData("gyroid", 20)]
    public void SparseInfillFillsTheSetDensity(string pattern, int density)
    {
        // 30 layers of a 30 mm square. At 20 % density the filled share must fall between 0.16 and
        // 0.25 on the sampled middle layers.
        var m = Run(Box(30, 30), ("fill_pattern", pattern), ("fill_density", density));
        foreach (int i in new[] { 6, 12, 20 })
            Assert.InRange(Fraction(Role(m.Layers[i], PathRole.InternalInfill).ToList()), 0.8 * density / 100, 1.25 * density / 100);
    }

    [Fact]
    public void FuzzySkinNoiseTypesGiveTheirOwnWalls()
    {
        // Collects the outline points of layer 3 of a 6-layer box, overhang perimeters included,
        // so every part of the fuzzed wall is compared.
        List<Vec2> Wall(string type, int octaves = 4) => Role(Run(Box(6), ("fuzzy_skin", "external"), ("fuzzy_skin_noise_type", type),
            ("fuzzy_skin_octaves", octaves)).Layers[3], PathRole.ExternalPerimeter, PathRole.OverhangPerimeter).SelectMany(p => p.Points).Select(q => q.P.XY).ToList();
        var perlin = Wall("perlin");
        Assert.NotEqual(perlin, Wall("voronoi"));
        Assert.NotEqual(perlin, Wall("perlin", 1));
        Assert.Equal(Wall("classic"), Wall("classic", 1));                                   // classic reads no noise setting
        Assert.All(perlin, p => Assert.InRange(Inset(p), 0.21 - 0.3 - 1e-3, 0.21 + 0.3 + 1e-3));   // within the skin thickness
    }

    [Fact]
    public void LightningHoldsTheCeilingAndThinsOutBelowIt()
    {
        var lightning = Run(Box(30), ("fill_pattern", "lightning"), ("fill_density", 20));
        var rect = Run(Box(30), ("fill_pattern", "rectilinear"), ("fill_density", 20));
        // Total sparse infill volume on one layer.
        double Vol(SlicedModel m, int i) => Role(m.Layers[i], PathRole.InternalInfill).Sum(p => p.Volume());
        Assert.True(Vol(lightning, 25) > 0);                          // right under the 4 top layers
        Assert.True(Vol(lightning, 5) < Vol(lightning, 25));          // the trees thin out going down
        Assert.True(Vol(lightning, 25) < Vol(rect, 25));
    }

    [Fact]
    public void TopAndBottomLayersAreSolid()
    {
        var m = Run(Box(10), ("top_solid_layers", 3), ("bottom_solid_layers", 2));
        var solid = new[] { PathRole.SolidInfill, PathRole.TopSolidInfill, PathRole.BottomSolidInfill, PathRole.Bridge };
        for (int i = 0; i < 10; i++)
        {
            // Two bottom layers (0 and 1) and three top layers (7 to 9) have only solid roles; the
            // middle layers have only sparse infill.
            bool shell = i < 2 || i >= 7;
            Assert.Equal(shell, Role(m.Layers[i], solid).Any());
            Assert.Equal(!shell, Role(m.Layers[i], PathRole.InternalInfill).Any());
        }
        // A filled share near 1 means the shell layer is covered solid.
        Assert.InRange(Fraction(Role(m.Layers[0], PathRole.BottomSolidInfill).ToList()), 0.9, 1.1);
        Assert.InRange(Fraction(Role(m.Layers[9], PathRole.TopSolidInfill).ToList()), 0.9, 1.1);
    }

    [Fact]
    public void BridgeSpansTheGapBetweenTwoPillars()
    {
        // pillars at x -10..-5 and 5..10 for five layers, then a deck over both
        var slices = Stack(Planes(8), Guid.NewGuid(), i => i < 5 ? [Rect(-10, -5, -5, 5), Rect(5, -5, 10, 5)] : [Rect(-10, -5, 10, 5)]);
        var m = Run(slices);
        var deck = m.Layers[5];
        // Layer 5 is the first deck layer, resting on the pillar tops and the empty gap.
        var bridge = Role(deck, PathRole.Bridge).ToList();
        Assert.NotEmpty(bridge);
        var pts = bridge.SelectMany(p => p.Points).Select(q => q.P).ToList();
        Assert.True(pts.Min(q => q.X) < -4 && pts.Max(q => q.X) > 4);       // across the whole gap, onto the pillars
        // Sums each segment's |dx| and |dy| over all bridge paths, to compare how far the strands
        // run along x with how far they run along y.
        double along = 0, across = 0;
        foreach (var p in bridge)
            for (int k = 1; k < p.Points.Count; k++)
            {
                var d = p.Points[k].P - p.Points[k - 1].P;
                along += Math.Abs(d.X); across += Math.Abs(d.Y);
            }
        Assert.True(along > 3 * across);                              // the strands run from pillar to pillar
        // Layer 4 is still the pillars' top layer and has nothing to bridge.
        Assert.Empty(Role(m.Layers[4], PathRole.Bridge));
    }

    [Theory]
    [InlineData("rear", 0.0, 9.79)]
    [InlineData("user_specified", -9.79, 0.0)]
    public void SeamIsPlacedAsSeamPositionSays(string mode, double x, double y)
    {
        // A radius 10 circle whose outer wall runs 10 − 0.21 = 9.79 from the centre. rear expects
        // the seam at the top, (0, 9.79). The user point (−30, 0) expects it at (−9.79, 0). Layer
        // 0 is left out of the check.
        var slices = Stack(Planes(6), Guid.NewGuid(), _ => [Circle(0, 0, 10)]);
        var m = Run(slices, ("seam_position", mode), ("seam_user_x", -30), ("seam_user_y", 0));
        for (int i = 1; i < 6; i++)
        {
            var start = Role(m.Layers[i], PathRole.ExternalPerimeter).Single().Points[0].P;
            Assert.True(Math.Abs(start.X - x) < 0.5 && Math.Abs(start.Y - y) < 0.5, $"layer {i}: seam at {start}");
        }
    }

    [Fact]
    public void PaintedSeamEnforcerWinsOverSeamPosition()
    {
        var slices = Stack(Planes(4), Guid.NewGuid(), _ => [Circle(0, 0, 10)]);
        // The enforced segment sits at the front near (0, −9.8), opposite where rear would put the
        // seam.
        foreach (var s in slices) s.SeamEnforced.Add((new Vec2(-0.5, -9.8), new Vec2(0.5, -9.8)));
        var m = Run(slices, ("seam_position", "rear"));
        var start = Role(m.Layers[2], PathRole.ExternalPerimeter).Single().Points[0].P;
        Assert.True(Math.Abs(start.X) < 0.5 && Math.Abs(start.Y + 9.79) < 0.1, $"seam at {start}");
    }

    [Theory]
    [InlineData("by_layer")]
    [InlineData("by_object")]
    public void TwoObjectsPrintAsPrintSequenceSays(string sequence)
    {
        var planes = Planes(5);
        // Both objects share the same planes but have their own ids, 10 mm squares at x −30 to −20
        // and 20 to 30.
        var slices = Stack(planes, Guid.NewGuid(), _ => [Rect(-30, -5, -20, 5)])
            .Concat(Stack(planes, Guid.NewGuid(), _ => [Rect(20, -5, 30, 5)])).ToList();
        var m = Run(slices, ("print_sequence", sequence));
        // Lists the object indices each layer prints, travel left out.
        var objects = m.Layers.Select(l => l.Paths.Where(p => p.Role != PathRole.Travel).Select(p => p.ObjectIndex).Distinct().OrderBy(o => o).ToList()).ToList();
        if (sequence == "by_layer")
        {
            Assert.Equal(5, m.Layers.Count);
            Assert.All(objects, o => Assert.Equal([0, 1], o));
        }
        else
        {
            Assert.Equal(10, m.Layers.Count);
            // Printed by object, the first object's five layers come first, then the second's,
            // with the surfaces repeated in that order.
            Assert.Equal(Enumerable.Repeat(0, 5).Concat(Enumerable.Repeat(1, 5)), objects.Select(o => o.Single()));
            Assert.Equal(planes.Concat(planes), m.Layers.Select(l => l.Surface));
        }
    }

    [Fact]
    public void TwoExtrudersGetToolChangesAndAWipeTower()
    {
        var slices = Stack(Planes(6), Guid.NewGuid(), _ => [Rect(-10, -10, 10, 10)]);
        foreach (var s in slices)
            foreach (var (tool, area) in new[] { (0, Rect(-10, -10, 0, 10)), (1, Rect(0, -10, 10, 10)) })
            {
                // Each region names its extruder in the extruder metric: the left half of the
                // square gets 0, the right half 1.
                var r = new SliceRegion { Kind = RegionKind.Internal, Metrics = new Dictionary<string, double> { ["extruder"] = tool } };
                r.Areas.Add(area);
                s.Regions.Add(r);
            }
        var m = Run(slices, ("extruder_count", 2), ("wipe_tower", 1), ("wipe_tower_x", 20), ("wipe_tower_y", 20), ("wipe_tower_width", 30));
        foreach (var l in m.Layers)
        {
            var printed = l.Paths.Where(p => p.Role is not (PathRole.Travel or PathRole.Custom or PathRole.WipeTower)).ToList();
            Assert.Equal([0, 1], printed.Select(p => p.Tool).Distinct().OrderBy(t => t));
            // The 0.01 margin allows for paths lying on the x 0 boundary between the halves.
            Assert.True(printed.Where(p => p.Tool == 0).All(p => p.Points.All(q => q.P.X <= 0.01)));
            Assert.True(printed.Where(p => p.Tool == 1).All(p => p.Points.All(q => q.P.X >= -0.01)));
        }
        var tower = m.Layers.SelectMany(l => Role(l, PathRole.WipeTower)).ToList();
        Assert.NotEmpty(tower);
        Assert.All(tower, p => Assert.All(p.Points, q => Assert.True(q.P.X >= 17.9 && q.P.Y >= 17.9)));   // at wipe_tower_x / _y, brim included
        Assert.Equal([0, 1], tower.Select(p => p.Tool).Distinct().OrderBy(t => t));
        Assert.Contains(m.Warnings, w => w.Contains("wipe tower"));
    }

    [Fact]
    public void ConicalLayersOfAnInvertedConeKeepTheirPathsOnThePart()
    {
        // The thin rims of the top layers once had Arachne beads through circumcentres thousands of mm away.
        var o = new ModelObject { Name = "cup" };
        // The same cone and conical settings as the slicing tests, run through planner, slicer,
        // classifier and toolpaths.
        o.Volumes.Add(new ModelVolume { Name = "cup", Mesh = RALRAVIK.Core.MeshPrimitives.Cone(5, 12, 8) });
        var c = new ConfigSet("process");
        c.Set("slicing_mode", "conical"); c.Set("conical_angle", 45);
        var plan = new RALRAVIK.Slicing.LayerPlanner().Plan(o.WorldMesh(), c, NullProgress.Instance);
        var slices = new RALRAVIK.Slicing.Slicer().Slice(o, plan, c, NullProgress.Instance);
        new RALRAVIK.Slicing.RegionClassifier().Classify(slices, o, c, NullProgress.Instance);
        var m = ((IToolpathGenerator)new ToolpathGenerator()).Generate(slices, c, NullProgress.Instance);
        // N.Z below 0.8 means a normal tilted more than about 36.9 degrees, so at least one
        // layer's paths are truly tilted.
        Assert.Contains(m.Layers, l => l.Paths.Any(p => p.Points.Any(q => q.N.Z < 0.8)));
        // The cone is no wider than r 12, so every point must stay within r 13 and above z −1.
        Assert.All(m.Layers.SelectMany(l => l.Paths).SelectMany(p => p.Points), q => Assert.True(q.P.XY.Length < 13 && q.P.Z > -1, $"{q.P}"));
    }

    [Fact]
    public void SettingsResolvePercentsFirstLayerSpeedsAndUnknownValues()
    {
        var m = Run(Box(4), ("external_perimeter_line_width", "150%"), ("seam_position", "sideways"));
        // 150 % that gives 0.6 implies a 0.4 base; layer 0 is skipped.
        Assert.All(m.Layers.Skip(1).SelectMany(l => Role(l, PathRole.ExternalPerimeter)), p => Assert.Equal(0.6, p.Width, 6));
        Assert.Equal(25, Role(m.Layers[0], PathRole.ExternalPerimeter).Single().Speed);     // first_layer_speed
        Assert.Equal(40, Role(m.Layers[2], PathRole.ExternalPerimeter).Single().Speed);
        // An unrecognised value must produce a warning naming both the key and the value.
        Assert.Contains(m.Warnings, w => w.Contains("seam_position") && w.Contains("sideways"));
    }
}
