/*
 * Runs layer planning, slicing and region classification on meshes built from primitives and
 * checks what comes out. Each test builds a ModelObject from one or more volumes and a process
 * ConfigSet through the helpers below. Run plans layers from the object's world mesh, slices the
 * object against that plan and, unless told not to, classifies regions in place on the returned
 * layers. That order is required: slicing needs the plan, and classification works on the slices.
 * The assertions read back surface heights, layer thicknesses, nozzle tilt, island areas and
 * region kinds.
 */
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Slicing;
using Xunit;

namespace RALRAVIK.Tests;

public class SlicingTests
{
    /// <summary>
    /// Builds a ConfigSet named process holding only the given pairs, set in the order given, so
    /// each test states just the settings it depends on.
    /// </summary>
    static ConfigSet Config(params (string Key, object Value)[] kv)
    {
        var c = new ConfigSet("process");
        foreach (var (k, v) in kv) c.Set(k, v);
        return c;
    }

    /// <summary>
    /// Wraps each mesh in its own volume of one object. Volumes keep the order given, which tests
    /// rely on when they index Volumes to move one or to add modifiers after it.
    /// </summary>
    static ModelObject Parts(params TriangleMesh[] meshes)
    {
        var o = new ModelObject { Name = "part" };
        foreach (var m in meshes) o.Volumes.Add(new ModelVolume { Name = "part", Mesh = m });
        return o;
    }

    /// <summary>
    /// The planner sees o.WorldMesh() while the slicer and classifier take the whole object, so
    /// volume transforms and kinds set before the call reach all three stages. With classify false,
    /// Regions stay as the slicer left them; tests that look only at surfaces and islands pass
    /// that.
    /// </summary>
    static (LayerPlan Plan, IReadOnlyList<LayerSlice> Layers) Run(ModelObject o, ConfigSet c, bool classify = true)
    {
        ILayerPlanner planner = new LayerPlanner();
        ISlicer slicer = new Slicer();
        IRegionClassifier classifier = new RegionClassifier();
        var plan = planner.Plan(o.WorldMesh(), c, NullProgress.Instance);
        var layers = slicer.Slice(o, plan, c, NullProgress.Instance);
        if (classify) classifier.Classify(layers, o, c, NullProgress.Instance);
        return (plan, layers);
    }

    /// <summary>
    /// Tilt in degrees from +Z, computed as acos of the axis's Z component. An upright axis gives
    /// 0, and a normalised (1, 0, 1) with Z ≈ 0.7071 gives 45. Only Z is read, so the result is the
    /// tilt only when NozzleAxis returns a unit vector.
    /// </summary>
    static double Tilt(ILayerSurface s, Vec2 uv) => Math.Acos(s.NozzleAxis(uv).Z) * 180 / Math.PI;

    [Fact]
    public void BoxSlicesIntoClosedContoursAtThePlannedHeights()
    {
        // A 5 mm tall box at 0.2 mm layers gives 5 / 0.2 = 25 layers. Each cross-section is the 20
        // × 10 rectangle, area 200, with no holes.
        var (plan, layers) = Run(Parts(MeshPrimitives.Box(20, 10, 5)), Config(("layer_height", 0.2), ("first_layer_height", 0.2)));
        Assert.Equal("planar", plan.Strategy);
        Assert.Equal(25, layers.Count);
        for (int i = 0; i < layers.Count; i++)
        {
            // Planar layer i is read at the uv origin and must sit at 0.2 × (i + 1), so the last
            // layer, index 24, is at the box top, 5.0.
            Assert.Equal(0.2 * (i + 1), layers[i].Surface.To3D(Vec2.Zero).Z, 6);
            var island = Assert.Single(layers[i].Islands);
            Assert.Empty(island.Holes);
            Assert.Equal(200, island.Area(), 3);
        }
        // a part no taller than the first layer is that one layer, with precise_z_height too
        var thin = new LayerPlanner().Plan(MeshPrimitives.Box(20, 10, 0.2), Config(("first_layer_height", 0.25), ("precise_z_height", 1)), NullProgress.Instance);
        // Here the 0.25 first layer is taller than the 0.2 part, and the plan must still hold
        // exactly one surface.
        Assert.Single(thin.Surfaces);
    }

    [Fact]
    public void AdaptiveLayersAreThinnerOnTheSphereCapThanAtItsEquator()
    {
        // A radius 10 sphere centred at z 10 spans z 0 to 20. Its cap near z 20 is nearly flat,
        // while its side at z 10 is vertical.
        var sphere = MeshPrimitives.Sphere(10, center: new Vec3(0, 0, 10));
        var plan = new LayerPlanner().Plan(sphere, Config(("adaptive_layer_height", 1),
            ("min_layer_height", 0.05), ("max_layer_height", 0.3)), NullProgress.Instance);
        // Thickness of the first surface whose origin height reaches z. First throws if no surface
        // gets that high.
        double At(double z) => plan.Surfaces.First(s => s.To3D(Vec2.Zero).Z >= z).Thickness;
        Assert.True(At(19.5) < At(10) - 0.1, $"cap {At(19.5)}, equator {At(10)}");
        // The last surface must end exactly at the sphere top, z 20, whatever thicknesses came
        // before it.
        Assert.Equal(20, plan.Surfaces[^1].To3D(Vec2.Zero).Z, 6);
    }

    [Fact]
    public void HeightProfileSetsTheLayerHeightByZ()
    {
        // The profile string is read as (z, height) pairs: 0.1 mm at z 0 and 0.3 mm at z 10.
        // Linear interpolation gives 0.1 + 0.2 × 2.5 / 10 = 0.15 at z 2.5 and 0.1 + 0.2 × 7.5 / 10
        // = 0.25 at z 7.5. max_layer_height is raised to 0.3 so the top of the profile is not
        // capped.
        var plan = new LayerPlanner().Plan(MeshPrimitives.Box(10, 10, 10),
            Config(("layer_height_profile", "0,0.1,10,0.3"), ("max_layer_height", 0.3)), NullProgress.Instance);
        double At(double z) => plan.Surfaces.First(s => s.To3D(Vec2.Zero).Z >= z).Thickness;
        Assert.Equal(0.15, At(2.5), 2);
        Assert.Equal(0.25, At(7.5), 2);
    }

    [Fact]
    public void ConicalProfileGivesTiltedConicalLayers()
    {
        // An inverted cone: its 45 degree overhang lies outside the r 5 footprint, the flat core.
        var (plan, layers) = Run(Parts(MeshPrimitives.Cone(5, 15, 10)),
            Config(("slicing_mode", "conical"), ("conical_angle", 45)), classify: false);
        Assert.Equal("conical", plan.Strategy);
        Assert.All(plan.Surfaces, s => Assert.Equal(SurfaceKind.Conical, s.Kind));
        // No layer may carry a warning that it fell back to planar slicing.
        Assert.DoesNotContain(layers, l => l.Warnings.Any(w => w.Contains("sliced as planar")));
        // Points farther than 8 mm from the axis lie well outside the r 5 core, on the overhanging
        // flank the conical layers are meant for.
        var outer = layers.SelectMany(l => l.Islands.SelectMany(e => e.Contour.Points)
            .Where(p => p.Length > 8).Select(p => (l.Surface, p))).ToList();
        Assert.NotEmpty(outer);
        Assert.All(outer, t =>
        {
            Assert.Equal(45, Tilt(t.Surface, t.p), 1);
            // Outside the core the surface drops 1 mm per mm of radius: a point at r 9 must sit 9
            // − 5.01 = 3.99 below the surface's centre height, the 45 degree cone.
            Assert.Equal(t.Surface.To3D(Vec2.Zero).Z - (t.p.Length - 5.01), t.Surface.To3D(t.p).Z, 3);
        });
    }

    [Theory]
    [InlineData(true, "conical")]
    [InlineData(false, "planar")]
    public void Auto5AxisTakesConicalOnlyWhereItCuresOverhangs(bool overhang, string expected)
    {
        // The cone's flank overhangs, while the box has only vertical walls and flat faces, so
        // auto_5axis picks conical only for the cone.
        var mesh = overhang ? MeshPrimitives.Cone(5, 25, 12) : MeshPrimitives.Box(20, 20, 12);
        var plan = new LayerPlanner().Plan(mesh, Config(("slicing_mode", "auto_5axis")), NullProgress.Instance);
        Assert.Equal(expected, plan.Strategy);
    }

    [Fact]
    public void CylindricalPlanSlicesTheCylinderIntoShellsRoundAPlanarCore()
    {
        // A radius 10, 20 mm tall cylinder with a core of radius 5. At 0.5 mm the core gives 20 /
        // 0.5 = 40 planar layers, each a disc of π × 5² ≈ 78.5. The ring from r 5 to r 10 gives
        // (10 − 5) / 0.5 = 10 cylindrical shells.
        var (plan, layers) = Run(Parts(MeshPrimitives.Cylinder(10, 20)),
            Config(("slicing_mode", "cylindrical"), ("cylindrical_core_radius", 5), ("layer_height", 0.5), ("first_layer_height", 0.5)), classify: false);
        Assert.Equal("cylindrical", plan.Strategy);
        var core = layers.Where(l => l.Surface.Kind == SurfaceKind.Planar).ToList();
        var shells = layers.Where(l => l.Surface.Kind == SurfaceKind.Cylindrical).ToList();
        Assert.Equal(40, core.Count);
        Assert.All(core, l => Assert.Equal(Math.PI * 25, Assert.Single(l.Islands).Area(), tolerance: 0.2));
        Assert.Equal(10, shells.Count);
        Assert.All(shells, l =>
        {
            double r = l.Surface.To3D(Vec2.Zero).XY.Length;
            // A shell of radius r unrolls to its circumference times the height, 2πr × 20, checked
            // to within 1 %.
            Assert.Equal(2 * Math.PI * r * 20, Assert.Single(l.Islands).Area(), tolerance: 0.01 * 2 * Math.PI * r * 20);
        });
    }

    [Fact]
    public void CurvedPlanTiltsAboveAPlanarBaseAndLeavesTheBaseToIt()
    {
        // A slab, a stem and a widening head: above z 3 the layers tilt away from the stem's section.
        var o = Parts(MeshPrimitives.Box(30, 30, 1), MeshPrimitives.Cylinder(5, 10), MeshPrimitives.Cone(5, 12, 5));
        // The third volume, the widening cone, is lifted onto the top of the 10 mm stem.
        o.Volumes[2].Transform = Transform3.Translation(new Vec3(0, 0, 10));
        var (plan, layers) = Run(o, Config(("slicing_mode", "curved"), ("curved_angle", 45),
            ("curved_transition_height", 3), ("layer_height", 0.5), ("first_layer_height", 0.5)), classify: false);
        Assert.Equal("curved", plan.Strategy);
        // A transition height of 3 at 0.5 mm layers gives 3 / 0.5 = 6 planar layers before the
        // first curved one.
        Assert.Equal(6, layers.TakeWhile(l => l.Surface.Kind == SurfaceKind.Planar).Count());
        var pts = layers.Where(l => l.Surface.Kind == SurfaceKind.Curved)
            .SelectMany(l => l.Islands.SelectMany(e => e.Contour.Points).Select(p => (l.Surface, p))).ToList();
        Assert.Contains(pts, t => t.p.Length > 8);
        Assert.All(pts, t => Assert.True(t.Surface.To3D(t.p).Z > 2.5, "curved layers stay above the planar base"));
        // Beyond r 8 the points are outside the stem's r 5 section, and there the tilt must be
        // within 5 degrees of the 45 degree curved_angle.
        Assert.All(pts.Where(t => t.p.Length > 8), t => Assert.InRange(Tilt(t.Surface, t.p), 40, 50));
    }

    [Fact]
    public void AutoWithoutAConicalLayerIsPlanarAndCurvedLayersStayFlatOverTheFootprint()
    {
        // The 100 mm transition height lies above the 20 mm box, so no conical layer can form and
        // the plan must fall back to planar.
        var auto = new LayerPlanner().Plan(MeshPrimitives.Box(20, 20, 20),
            Config(("slicing_mode", "auto_5axis"), ("conical_transition_height", 100)), NullProgress.Instance);
        Assert.Equal("planar", auto.Strategy);
        // A mushroom: nothing overhangs over the stem's footprint (r 2), so the nozzle stays upright there.
        var o = Parts(MeshPrimitives.Cylinder(2, 14), MeshPrimitives.Cylinder(6, 2));
        o.Volumes[1].Transform = Transform3.Translation(new Vec3(0, 0, 14));
        var (_, layers) = Run(o, Config(("slicing_mode", "curved")), classify: false);
        // 2.001 is the stem radius plus a small margin, so only points over the stem's footprint
        // are kept.
        var stem = layers.SelectMany(l => l.Islands.SelectMany(e => e.Contour.Points).Where(p => p.Length <= 2.001)
            .Select(p => Tilt(l.Surface, p))).ToList();
        Assert.NotEmpty(stem);
        Assert.All(stem, t => Assert.InRange(t, 0, 0.05));
    }

    [Fact]
    public void ModifierVolumeGetsItsRegionOverride()
    {
        var o = Parts(MeshPrimitives.Box(20, 20, 4));
        var mod = new ModelVolume { Name = "dense", Kind = VolumeKind.ModifierVolume, Mesh = MeshPrimitives.Box(10, 10, 4) };
        mod.Overrides.Set("fill_density", 100);
        o.Volumes.Add(mod);
        var (_, layers) = Run(o, Config());
        var mid = layers[10].Regions;
        // Raw returns the setting as text, so the override is matched as the string 100. The 10 ×
        // 10 modifier covers 100 of the 20 × 20 = 400 mm² box, and the other 300 has no overrides
        // at all.
        Assert.Equal(100, mid.Where(r => r.Overrides?.Raw("fill_density") == "100").Sum(r => Area(r)), 3);
        Assert.Equal(300, mid.Where(r => r.Overrides == null).Sum(r => Area(r)), 3);
    }

    /// <summary>
    /// Sums every polygon of a region, so a region split into several areas is counted whole.
    /// </summary>
    static double Area(SliceRegion r) => r.Areas.Sum(a => a.Area());

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TwoColourModelGetsTwoExtruderRegions(bool painted)
    {
        ModelObject o;
        if (painted)
        {
            var box = MeshPrimitives.Box(20, 20, 10);
            o = Parts(box);
            // One byte per triangle: 2 on faces whose normal points along +X (X > 0.9), 0 on all
            // others. The test expects that value 2 to come out as extruder key 1.
            o.Volumes[0].Paint["mmu"] = Enumerable.Range(0, box.Triangles.Count)
                .Select(i => (byte)(box.Normal(i).X > 0.9 ? 2 : 0)).ToArray();
        }
        else
        {
            // Two 15 × 20 boxes meet at x 0, and the second is set to extruder 1, so its half of
            // the cross-section is 15 × 20 = 300 mm².
            o = Parts(MeshPrimitives.Box(new Vec3(-15, -10, 0), new Vec3(0, 10, 15)),
                MeshPrimitives.Box(new Vec3(0, -10, 0), new Vec3(15, 10, 15)));
            o.Volumes[1].Extruder = 1;
        }
        var (_, layers) = Run(o, Config(("layer_height", 1)));
        var byExtruder = layers[2].Regions.GroupBy(r => r.Extruder()).ToDictionary(g => g.Key, g => g.Sum(Area));
        // Keys are nullable extruder numbers, and the .Value read requires every region to have
        // one.
        Assert.Equal([0, 1], byExtruder.Keys.Order().Select(k => k!.Value));
        if (!painted) Assert.Equal(300, byExtruder[1], 3);
        else Assert.Equal(100, byExtruder[1], tolerance: 2);   // the triangle of the square nearest its painted +X side
    }

    [Fact]
    public void TopAndBottomShellsAreSolidAndTheMiddleIsSparse()
    {
        // A 4 mm box gives 20 layers at the 0.2 default that index 19 implies. Two bottom layers
        // are 0 and 1, and three top layers are 17, 18 and 19. Layers 2 to 16 are sparse.
        var (_, layers) = Run(Parts(MeshPrimitives.Box(20, 20, 4)),
            Config(("top_solid_layers", 3), ("bottom_solid_layers", 2)));
        RegionKind[] Kinds(int i) => layers[i].Regions.Select(r => r.Kind).Distinct().ToArray();
        Assert.Equal([RegionKind.Bottom], Kinds(0));
        Assert.Equal([RegionKind.InternalSolid], Kinds(1));
        Assert.Equal([RegionKind.Internal], Kinds(2));
        Assert.Equal([RegionKind.Internal], Kinds(16));
        Assert.Equal([RegionKind.InternalSolid], Kinds(17));
        Assert.Equal([RegionKind.Top], Kinds(19));
    }

    [Theory]
    [InlineData(true, RegionKind.Bridge)]
    [InlineData(false, RegionKind.Overhang)]
    public void UnsupportedSlabIsABridgeBetweenPillarsAndAnOverhangOffOne(bool twoPillars, RegionKind expected)
    {
        // A 4 mm wide pillar at x −10 to −6 holds a 20 × 10 slab from z 4 to 6; with two pillars a
        // second stands at x 6 to 10. Layer 20 is the slab's first layer.
        var o = Parts(MeshPrimitives.Box(new Vec3(-10, -5, 0), new Vec3(-6, 5, 4)),
            MeshPrimitives.Box(new Vec3(-10, -5, 4), new Vec3(10, 5, 6)));
        if (twoPillars) o.Volumes.Add(new ModelVolume { Mesh = MeshPrimitives.Box(new Vec3(6, -5, 0), new Vec3(10, 5, 4)) });
        var (_, layers) = Run(o, Config());
        var first = layers[20].Regions;
        var free = Assert.Single(first, r => r.Kind is RegionKind.Bridge or RegionKind.Overhang);
        Assert.Equal(expected, free.Kind);
        // The slab covers 200 mm², and each pillar top covers 4 × 10 = 40 mm². That leaves at most
        // 160 unsupported with one pillar and 120 with two, and the expected areas sit a little
        // below those.
        Assert.Equal(twoPillars ? 116 : 158, Area(free), tolerance: 2);
    }
}
