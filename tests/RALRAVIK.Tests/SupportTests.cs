/*
 * Checks the support generator's overhang analysis, support paths and adhesion output on
 * hand-built meshes. ExtrudeXZ and box primitives make the meshes. Layers slices a mesh into 0.2
 * mm RaftSurface layers cut at mid-layer heights, Plan wraps those surfaces as a planar LayerPlan,
 * and Cfg seeds every config with the same layer heights so analysis and layers agree.
 * AnalyseOverhangs takes the mesh and a plan and reports areas and notes. Generate writes
 * SupportPaths into the layer list it is given. Adhesion and AdhesionLayers return brim, skirt and
 * raft output separately.
 */
using System.Text.RegularExpressions;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Support;
using Xunit;

namespace RALRAVIK.Tests;

public class SupportTests
{
    /// <summary>
    /// The one layer height used by the configs, the layer stacks and TiltedLayer's thickness.
    /// </summary>
    const double H = 0.2;

    /// <summary>A profile in (x, z), counter-clockwise, extruded along y from 0 to depth.</summary>
    static TriangleMesh ExtrudeXZ(Vec2[] profile, double depth)
    {
        var m = new TriangleMesh();
        // Vertices 0 to n − 1 are the profile at y 0 and n to 2n − 1 the same profile at y depth;
        // the profile's Y becomes the mesh's Z.
        int n = profile.Length;
        foreach (var y in new[] { 0.0, depth })
            foreach (var p in profile) m.Vertices.Add(new Vec3(p.X, y, p.Y));
        // Each cap triangle is emitted twice: as given at y 0, and with b and c swapped at y
        // depth, so the two caps face opposite ways.
        foreach (var (a, b, c) in Triangulator.Triangulate(profile, [Enumerable.Range(0, n).ToList()], true))
        {
            m.Triangles.Add((a, b, c));
            m.Triangles.Add((n + a, n + c, n + b));
        }
        // Each profile edge becomes a quad of two triangles joining the near and far copies. j
        // wraps to 0, so the closing edge from the last point back to the first is included.
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            m.Triangles.Add((i, n + j, j));
            m.Triangles.Add((i, n + i, n + j));
        }
        return m;
    }

    /// <summary>A T: a 10 mm stem, a 30 mm bar on top whose arms overhang 10 mm on each side at z 10.</summary>
    static TriangleMesh Tee() => ExtrudeXZ(
        [new(-5, 0), new(5, 0), new(5, 10), new(15, 10), new(15, 15), new(-15, 15), new(-15, 10), new(-5, 10)], 10);

    /// <summary>
    /// 20 × 10 × 15 with vertical sides and its bottom on the bed, so nothing overhangs.
    /// </summary>
    static TriangleMesh PlainBox() => MeshPrimitives.Box(new Vec3(-10, 0, 0), new Vec3(10, 10, 15));

    /// <summary>30 x 30 x 20 with 2 mm walls round a sealed 26 x 26 x 16 cavity.</summary>
    static TriangleMesh ClosedBox() => MeshMath.Merge([
        MeshPrimitives.Box(new Vec3(-15, -15, 0), new Vec3(15, 15, 20)),
        MeshMath.Flipped(MeshPrimitives.Box(new Vec3(-13, -13, 2), new Vec3(13, 13, 18)))]);

    static ConfigSet Cfg(params (string Key, object Value)[] values)
    {
        var c = new ConfigSet("test");
        // Both layer heights are set to H first, so the analysis uses the same 0.2 mm stack that
        // Layers builds.
        c.Set("layer_height", H);
        c.Set("first_layer_height", H);
        foreach (var (k, v) in values) c.Set(k, v);
        return c;
    }

    /// <summary>Planar layers 0.2 mm apart, each with the mesh's cross-section in its middle.</summary>
    static List<LayerSlice> Layers(TriangleMesh mesh)
    {
        var slicer = new PlanarSlicer(mesh);
        var id = Guid.NewGuid();
        // The mesh height divided by H, e.g. 15 / 0.2 = 75 layers for the tee.
        int count = (int)Math.Round(mesh.Bounds().Max.Z / H);
        var layers = new List<LayerSlice>();
        for (int i = 0; i < count; i++)
        {
            var l = new LayerSlice { Surface = new RaftSurface(i, (i + 1) * H, H), ObjectId = id };
            // Cutting at the middle of each layer keeps the cut off faces lying on layer
            // boundaries, such as the tee's arm undersides at z 10 = 50 × 0.2.
            l.Islands.AddRange(slicer.Slice((i + 0.5) * H));
            layers.Add(l);
        }
        return layers;
    }

    static LayerPlan Plan(List<LayerSlice> layers) => new(layers.Select(l => l.Surface).ToList(), "planar", []);

    /// <summary>
    /// Collects the 3D point of every support path point over all layers, in layer order.
    /// </summary>
    static List<Vec3> SupportPoints(List<LayerSlice> layers)
        => layers.SelectMany(l => l.SupportPaths).SelectMany(p => p.Points).Select(p => p.P).ToList();

    [Fact]
    public void TeeOverhangIsFoundAndPlainBoxHasNone()
    {
        ISupportGenerator sg = new SupportGenerator();
        var tee = Tee();
        var r = sg.AnalyseOverhangs(tee, Plan(Layers(tee)), Cfg());
        Assert.Equal(200, r.NeedsSupportMm2, 1);
        // Each flagged triangle is checked through its first vertex, which must lie on the arm
        // undersides at z 10.
        Assert.All(r.TrianglesNeedingSupport, t => Assert.Equal(10, tee.Vertices[tee.Triangles[t].Item1].Z, 6));
        Assert.Contains(r.Notes, n => n.StartsWith("overhang at z 10.0"));

        var box = PlainBox();
        var b = sg.AnalyseOverhangs(box, Plan(Layers(box)), Cfg());
        Assert.Equal(0, b.NeedsSupportMm2);
        Assert.Empty(b.TrianglesNeedingSupport);
    }

    /// <summary>Flat layers tilted 45° about y (the planes x + z = const), one layer thick along their axis.</summary>
    sealed class TiltedLayer(int index, double level) : ILayerSurface
    {
        /// <summary>
        /// Normalised (1, 0, 1) is about (0.7071, 0, 0.7071), a nozzle axis tilted 45 degrees
        /// towards +X.
        /// </summary>
        static readonly Vec3 Axis = new Vec3(1, 0, 1).Normalized();
        public SurfaceKind Kind => SurfaceKind.Curved;
        public int Index => index;
        public double Thickness => H;
        /// <summary>
        /// Solves p · Axis = level for z: at level 0 and x 5 this gives z = −5, so the layer
        /// descends as x grows.
        /// </summary>
        public Vec3 To3D(Vec2 uv) => new(uv.X, uv.Y, (level - uv.X * Axis.X) / Axis.Z);
        public Vec3 NozzleAxis(Vec2 uv) => Axis;
        public double SignedDistance(Vec3 p) => p.Dot(Axis) - level;
        public string Describe() => "tilted";
    }

    [Fact]
    public void TiltedLayersCureOverhangsGrownFromThePartButNotWhereTheyStartInMidAir()
    {
        ISupportGenerator sg = new SupportGenerator();
        // Levels run from −7.8 to 22 in 0.2 steps. The tee's lowest corner (−15, 10) lies at level
        // (−15 + 10) × 0.7071 ≈ −3.5, and its highest (15, 15) at about 21.2, so every part of the
        // tee falls inside the stack.
        var plan = new LayerPlan(Enumerable.Range(0, 150).Select(i => (ILayerSurface)new TiltedLayer(i, -8 + (i + 1) * H)).ToList(), "tilted", []);
        var tee = sg.AnalyseOverhangs(Tee(), plan, Cfg());
        // The whole 200 mm² of arm undersides counts as cured by the tilted layers, and none is
        // left needing support.
        Assert.Equal((200, 0), (Math.Round(tee.CuredByStrategyMm2), tee.NeedsSupportMm2));

        // This box hangs from z 5 to 15 with nothing under it.
        var floating = MeshPrimitives.Box(new Vec3(-5, 0, 5), new Vec3(5, 10, 15), 20);
        var r = sg.AnalyseOverhangs(floating, plan, Cfg());
        Assert.Equal(2.5, r.NeedsSupportMm2, 6);      // the strip along the edge the layers reach first
        // Level grows with x + z, so the bottom face is reached first along its −X edge. Only
        // triangles there, with x below −4.4, may be flagged.
        Assert.All(r.TrianglesNeedingSupport, t => Assert.True(floating.Vertices[floating.Triangles[t].Item1].X < -4.4));
        Assert.Contains(r.Notes, n => n.Contains("no anchor; starts in mid-air"));
    }

    [Theory]
    [InlineData("normal(auto)")]
    [InlineData("tree(auto)")]
    public void SupportGoesUnderTheTeeArmsAndNotUnderAPlainBox(string type)
    {
        ISupportGenerator sg = new SupportGenerator();
        var cfg = Cfg(("enable_support", 1), ("support_type", type));
        var tee = Layers(Tee());
        sg.Generate(tee, Tee(), cfg, NullProgress.Instance);
        var pts = SupportPoints(tee);
        Assert.NotEmpty(pts);
        Assert.Contains(tee.SelectMany(l => l.SupportPaths), p => p.Role == PathRole.Support);
        // All support must stay under the arms: below z 10 and outside the 10 mm stem, |x| > 5.
        Assert.All(pts, p => Assert.True(p.Z < 10 && Math.Abs(p.X) > 5, $"support at {p}"));
        Assert.Contains(pts, p => p.X < -5);
        Assert.Contains(pts, p => p.X > 5);

        var box = Layers(PlainBox());
        sg.Generate(box, PlainBox(), cfg, NullProgress.Instance);
        Assert.Empty(SupportPoints(box));
    }

    [Fact]
    public void ClosedHollowBoxReportsItsEnclosedCeilingAndLeavesItUnsupported()
    {
        ISupportGenerator sg = new SupportGenerator();
        var mesh = ClosedBox();
        var layers = Layers(mesh);
        var cfg = Cfg(("enable_support", 1), ("support_type", "normal(auto)"));
        var r = sg.AnalyseOverhangs(mesh, Plan(layers), cfg);
        // The whole 676 mm² cavity ceiling counts as needing support.
        Assert.Equal(676, r.NeedsSupportMm2, 1);
        // what the engine's OverhangText reads
        var ceiling = new Regex(@"(?:closed ceiling at z [-\d.]+ \(|enclosed cavity ceiling )([\d.]+) mm");
        var areas = r.Notes.Select(n => ceiling.Match(n)).Where(m => m.Success)
            .Select(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        Assert.Equal([676.0], areas);

        sg.Generate(layers, mesh, cfg, NullProgress.Instance);
        // The ceiling is sealed inside the part, so Generate must add no support at all.
        Assert.Empty(SupportPoints(layers));
    }

    [Fact]
    public void DeckHeldAtBothEndsIsABridgeWithinTheMaximumBridgeLength()
    {
        ISupportGenerator sg = new SupportGenerator();
        // Legs at x −20 to −10 and 10 to 20 carry a deck from z 10 to 12. The 20 mm gap under the
        // deck is 20 deep, so its underside is 20 × 20 = 400 mm².
        var deck = ExtrudeXZ([new(-20, 0), new(-10, 0), new(-10, 10), new(10, 10), new(10, 0), new(20, 0), new(20, 12), new(-20, 12)], 20);
        var plan = Plan(Layers(deck));
        // The 20 mm span exceeds a 10 mm bridge limit, so the whole underside needs support. A 25
        // mm limit lets it bridge. With dont_support_bridges off, the 400 mm² is supported again.
        Assert.Equal(400, sg.AnalyseOverhangs(deck, plan, Cfg(("max_bridge_length", 10))).NeedsSupportMm2, 1);
        var r = sg.AnalyseOverhangs(deck, plan, Cfg(("max_bridge_length", 25)));
        Assert.Equal(0, r.NeedsSupportMm2);
        Assert.Contains(r.Notes, n => n.Contains("bridges"));
        Assert.Equal(400, sg.AnalyseOverhangs(deck, plan, Cfg(("max_bridge_length", 25), ("dont_support_bridges", 0))).NeedsSupportMm2, 1);
    }

    [Fact]
    public void BrimRingsTheFirstLayerWhenAsked()
    {
        ISupportGenerator sg = new SupportGenerator();
        var layers = Layers(PlainBox());
        var paths = sg.Adhesion(layers, Cfg(("brim_type", "outer_only"), ("brim_width", 3), ("skirt_loops", 0)));
        var brim = paths.Where(p => p.Role == PathRole.Brim).ToList();
        Assert.NotEmpty(brim);
        // Brim points must be on the first layer, z = H, and outside the 20 × 10 footprint at x
        // −10 to 10, y 0 to 10.
        Assert.All(brim.SelectMany(p => p.Points), q => Assert.True(q.P.Z == H && (q.P.X < -10 || q.P.X > 10 || q.P.Y < 0 || q.P.Y > 10)));
        Assert.Empty(sg.Adhesion(layers, Cfg(("brim_type", "no_brim"), ("skirt_loops", 0))));
    }

    [Fact]
    public void RaftLayersComeFirstWithTheInterfaceOnTheInterfaceTool()
    {
        ISupportGenerator sg = new SupportGenerator();
        var layers = Layers(PlainBox());
        // With neither brim nor skirt, Adhesion returns nothing. The raft comes only from
        // AdhesionLayers.
        var cfg = Cfg(("raft_layers", 3), ("brim_type", "no_brim"), ("skirt_loops", 0), ("support_interface_filament", 2));
        Assert.Empty(sg.Adhesion(layers, cfg));
        var raft = sg.AdhesionLayers(layers, cfg);
        // Raft indices are negative, placing the three raft layers below layer 0.
        Assert.Equal([-3, -2, -1], raft.Select(l => l.Surface.Index));
        Assert.All(raft, l => Assert.NotEmpty(l.Paths));
        Assert.All(raft[0].Paths, p => Assert.Equal((PathRole.Raft, 0), (p.Role, p.Tool)));
        // Filament 2 shows up as tool 1 on the upper raft layers, while the base raft layer stays
        // on tool 0.
        Assert.All(raft.Skip(1).SelectMany(l => l.Paths), p => Assert.Equal((PathRole.SupportInterface, 1), (p.Role, p.Tool)));
    }

    [Fact]
    public void EnforcerAddsSupportAndBlockerRemovesIt()
    {
        ISupportGenerator sg = new SupportGenerator();
        var mesh = Tee();
        // Covers the left arm's underside at z 10 across the full depth, stopping at x −5.5, short
        // of the stem at x −5.
        var leftArm = MeshPrimitives.Box(new Vec3(-16, -1, 9), new Vec3(-5.5, 11, 11));
        // The tee plus the arm box as a volume of the given kind, passed to Generate as the object
        // whose volumes enforce or block support.
        ModelObject Obj(VolumeKind kind)
        {
            var o = new ModelObject { Name = "tee" };
            o.Volumes.Add(new ModelVolume { Name = "tee", Mesh = mesh });
            o.Volumes.Add(new ModelVolume { Name = "arm", Kind = kind, Mesh = leftArm });
            return o;
        }

        var off = Layers(mesh);   // support off: only the enforced left arm gets support
        sg.Generate(off, mesh, Cfg(("enable_support", 0), ("support_type", "normal(auto)")), NullProgress.Instance, Obj(VolumeKind.SupportEnforcer));
        Assert.NotEmpty(SupportPoints(off));
        Assert.All(SupportPoints(off), p => Assert.True(p.X < -5, $"support at {p}"));

        var on = Layers(mesh);    // support on: the blocked left arm gets none
        sg.Generate(on, mesh, Cfg(("enable_support", 1), ("support_type", "normal(auto)")), NullProgress.Instance, Obj(VolumeKind.SupportBlocker));
        Assert.NotEmpty(SupportPoints(on));
        Assert.All(SupportPoints(on), p => Assert.True(p.X > 5, $"support at {p}"));
    }
}
