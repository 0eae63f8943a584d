using System.Text.RegularExpressions;
using RALRAVIK.Contracts;
using RALRAVIK.Motion;
using Xunit;
using Plane = RALRAVIK.Engine.Fallbacks.PlanarSurface;

namespace RALRAVIK.Tests;

public class MotionTests
{
    /// <summary>A 45 degree cone z = top - r around the Z axis; the nozzle stands normal to it.</summary>
    sealed class Cone(int index, double top) : ILayerSurface
    {
        public SurfaceKind Kind => SurfaceKind.Conical;
        public int Index => index;
        public double Thickness => 0.3;
        public Vec3 To3D(Vec2 uv) => new(uv.X, uv.Y, top - uv.Length);
        /// <summary>
        /// The axis is the cone's surface normal (x/r, y/r, 1) normalised. It has no value at r =
        /// 0, so paths on this cone keep away from the apex.
        /// </summary>
        public Vec3 NozzleAxis(Vec2 uv) => new Vec3(uv.X / uv.Length, uv.Y / uv.Length, 1).Normalized();
        /// <summary>
        /// The raw offset z - top + r grows √2 times faster than distance across a 45 degree
        /// surface, so dividing by √2 gives true distance.
        /// </summary>
        public double SignedDistance(Vec3 p) => (p.Z - top + p.XY.Length) / Math.Sqrt(2);
        public string Describe() => $"cone top={top}";
    }

    /// <summary>
    /// Every point is placed by the surface itself, so it lies on that layer and carries that
    /// layer's nozzle axis.
    /// </summary>
    static ExtrusionPath Path(ILayerSurface s, IEnumerable<Vec2> uv, int obj = 0, double h = 0.3, bool closed = true)
    {
        var p = new ExtrusionPath { Role = PathRole.ExternalPerimeter, Closed = closed, Width = 0.45, Height = h, ObjectIndex = obj };
        foreach (var q in uv) p.Points.Add(new PathPoint(s.To3D(q), s.NozzleAxis(q)));
        return p;
    }

    /// <summary>
    /// Starts mid-way up the left edge and ends at the top-left corner. Closed, the loop is 4 ×
    /// size long, which is 40 mm for a 10 mm square.
    /// </summary>
    static Vec2[] Square(double x0, double y0, double size) =>
        [new(x0, y0 + size / 2), new(x0, y0), new(x0 + size, y0), new(x0 + size, y0 + size), new(x0, y0 + size)];

    /// <summary>Square walls of the given objects, each (x, size, height) printed whole before the next one.</summary>
    static SlicedModel Boxes(double layer, params (double X, double Size, double Height)[] boxes)
    {
        var model = new SlicedModel();
        for (int o = 0; o < boxes.Length; o++)
        {
            var (x, size, height) = boxes[o];
            // Rounding rather than truncating keeps 0.9 / 0.3 at 3 layers when the division lands
            // just under 3.
            for (int i = 0; i < (int)Math.Round(height / layer); i++)
            {
                // The index runs on across objects, but Z restarts at the bed for each object, so
                // objects are printed one after the other.
                var s = new Plane(model.Layers.Count, (i + 1) * layer, layer);
                var lt = new LayerToolpaths { Surface = s };
                lt.Paths.Add(Path(s, Square(x, -size / 2, size), o, layer));
                model.Layers.Add(lt);
            }
        }
        return model;
    }

    static ConfigSet Settings(params (string Key, object Value)[] values)
    {
        var c = new ConfigSet("test");
        foreach (var (k, v) in values) c.Set(k, v);
        return c;
    }

    static string GCode(SlicedModel model, MotionResult motion, ConfigSet settings)
    {
        IGCodeWriter writer = new GCodeWriter(new MachineModel());
        var w = new StringWriter();
        writer.Write(w, model, motion, settings);
        return w.ToString();
    }

    static MotionResult Plan(SlicedModel model, ConfigSet settings) =>
        ((IMotionPlanner)new MotionPlanner(new MachineModel())).Plan(model, settings, NullProgress.Instance);

    [Fact]
    public void InverseAndForwardKinematicsAgreeOnATiltedPose()
    {
        // Non-default offsets keep the round trip from passing only because every offset is zero.
        IKinematics k = new Kinematics(new MachineModel { PivotL = 60, CX = 3, CY0 = 2, HY = 1 });
        var p = new Vec3(10, -5, 20);
        var n = new Vec3(1, 1, 1).Normalized();
        var (x, y, z, b, c) = k.Inverse(p, n, 0);
        var (p2, n2) = k.Forward(x, y, z, b, c);

        // The tilt of (1, 1, 1) from Z is acos(1/√3) = atan(√2), about 54.74 degrees.
        Assert.Equal(Math.Atan(Math.Sqrt(2)) * 180 / Math.PI, Math.Abs(b), 9);
        Assert.Equal(0, Vec3.Distance(p, p2), 9);
        Assert.Equal(0, Vec3.Distance(n, n2), 9);
        Assert.True(k.PoseAllowed(x, b).Ok);
    }

    [Fact]
    public void InverseKeepsTheTableNearThePreviousAngleByFlippingB()
    {
        IKinematics k = new Kinematics();
        var n = new Vec3(1, 0, 1).Normalized();
        // One 45 degree normal asked for twice. With the previous C at 0 the planner gives B 45, C
        // 0. With it at 180 it gives B -45, C 180, which still points the same way.
        var near = k.Inverse(Vec3.Zero, n, 0);
        var far = k.Inverse(Vec3.Zero, n, 180);
        // A vertical nozzle leaves C free, so the previous 77 is kept.
        var vertical = k.Inverse(Vec3.Zero, Vec3.UnitZ, 77);

        Assert.Equal((45.0, 0.0), (Math.Round(near.B, 9), Math.Round(near.C, 9)));
        Assert.Equal((-45.0, 180.0), (Math.Round(far.B, 9), Math.Round(far.C, 9)));
        Assert.Equal(0, Vec3.Distance(n, k.Forward(far.X, far.Y, far.Z, far.B, far.C).N), 9);
        Assert.Equal((0.0, 77.0), (vertical.B, Math.Round(vertical.C, 9)));
    }

    [Theory]
    [InlineData(0, 110, "outside")]
    [InlineData(200, 0, "above")]
    [InlineData(-190, -90, "head vs Z carriage")]
    [InlineData(-150, -30, "cable loop")]
    [InlineData(-150, 30, null)]
    public void PosesOutsideTheAxisLimitsAreRefused(double x, double b, string? why)
    {
        var (ok, reason) = ((IKinematics)new Kinematics()).PoseAllowed(x, b);
        Assert.Equal(why is null, ok);
        if (why is not null) Assert.Contains(why, reason);
    }

    [Fact]
    public void PlanningABoxExtrudesItsWallsLayerByLayer()
    {
        var model = Boxes(0.3, (0, 10, 0.9));
        var motion = Plan(model, Settings());

        Assert.Empty(motion.Violations);
        var printed = motion.Poses.Where(p => p.Extruding).ToList();
        Assert.Equal([0, 1, 2], printed.Select(p => p.Layer).Distinct());
        Assert.All(printed, p => Assert.Equal(0.3 * (p.Layer + 1), p.Z, 6));
        // A bead with rounded sides is w - h(1 - π/4) wide on average: (0.45 - 0.064) × 0.3 ≈
        // 0.116 mm² of section.
        var area = (0.45 - 0.3 * (1 - Math.PI / 4)) * 0.3;
        // Only steps that end on an extruding pose count, so retractions and their primes drop
        // out.
        var extruded = motion.Poses.Zip(motion.Poses.Skip(1), (a, c) => c.Extruding ? c.E - a.E : 0).Sum();
        // 3 layers × 40 mm × 0.116 mm², over the 2.405 mm² of 1.75 mm filament, is about 5.77 mm
        // of filament.
        Assert.Equal(3 * 40 * area / (Math.PI * 1.75 * 1.75 / 4), extruded, 3);
        // A lower bound: 120 mm printed at 40 mm/s takes 3 s.
        Assert.True(motion.PrintTimeS > 3 * 40 / 40.0);
    }

    [Fact]
    public void AConicalModelPrintsWithBAndCMovesInsideTheLimits()
    {
        var model = new SlicedModel();
        for (int i = 0; i < 3; i++)
        {
            var s = new Cone(i, 40 + 0.3 * i);
            var lt = new LayerToolpaths { Surface = s };
            // 120 points 3 degrees apart on radius 25 make a full circle, where the 45 degree tilt
            // is everywhere.
            lt.Paths.Add(Path(s, Enumerable.Range(0, 120).Select(a => new Vec2(25 * Math.Cos(a * Math.PI / 60), 25 * Math.Sin(a * Math.PI / 60)))));
            model.Layers.Add(lt);
        }
        var settings = Settings();
        var motion = Plan(model, settings);
        var gcode = GCode(model, motion, settings);

        Assert.Empty(motion.Violations);
        var b = Regex.Matches(gcode, @"^G1 .*\bB(-?[\d.]+)", RegexOptions.Multiline).Select(m => double.Parse(m.Groups[1].Value)).ToList();
        var c = Regex.Matches(gcode, @"^G1 .*\bC(-?[\d.]+)", RegexOptions.Multiline).Select(m => double.Parse(m.Groups[1].Value)).ToList();
        Assert.Contains(b, v => Math.Abs(Math.Abs(v) - 45) < 0.01);
        Assert.All(b, v => Assert.InRange(v, -105, 105));
        // With 3 degree steps the first and last points are 357 degrees apart, so C has to sweep
        // nearly a full turn.
        Assert.True(c.Max() - c.Min() >= 355, $"C spans {c.Min()}..{c.Max()}");
        Assert.Empty(((ICollisionChecker)new CollisionChecker()).Check(model, motion, settings, NullProgress.Instance));
    }

    [Theory]
    [InlineData("marlin2", new[] { "M900 K0.05", "M207 S0.8", "G10 ; retract", "M486 T2", "M486 S1 A\"b\"", "M106 S255" })]
    [InlineData("klipper", new[] { "SET_PRESSURE_ADVANCE ADVANCE=0.05", "SET_RETRACTION RETRACT_LENGTH=0.8", "G10 ; retract",
        "EXCLUDE_OBJECT_DEFINE NAME=b_id1", "EXCLUDE_OBJECT_START NAME=b_id1", "MANUAL_STEPPER STEPPER=stepper_b GCODE_AXIS=B", "M106 S255" })]
    [InlineData("reprapfirmware", new[] { "M572 D0 S0.05", "M207 S0.8 R0", "G10 ; retract", "M486 S1 A\"b\"", "M106 S1" })]
    public void EachFlavorWritesItsDialect(string flavor, string[] expected)
    {
        var model = Boxes(0.3, (0, 10, 0.9), (20, 10, 0.9));
        // Object b is index 1, which is where the "b_id1" and "S1" in the expected lines come
        // from.
        model.ObjectNames.AddRange(["a", "b"]);
        // RepRapFirmware takes fan speed as a 0..1 fraction, hence S1 where the others write S255.
        var settings = Settings(("gcode_flavor", flavor), ("pressure_advance", 0.05), ("use_firmware_retraction", 1), ("min_fan_speed", 100));
        var gcode = GCode(model, Plan(model, settings), settings);

        Assert.All(expected, e => Assert.Contains(e, gcode));
        Assert.Equal(flavor == "marlin2", gcode.Contains("M486 T"));
        Assert.Equal(flavor == "klipper", gcode.Contains("EXCLUDE_OBJECT"));
    }

    [Fact]
    public void WithoutFirmwareRetractionTheRetractionIsAnEMove()
    {
        // A second object forces a travel, and so a retraction, between them.
        var model = Boxes(0.3, (0, 10, 0.6), (20, 10, 0.6));
        var settings = Settings(("retract_length", 1.5));
        var gcode = GCode(model, Plan(model, settings), settings);

        Assert.DoesNotContain("G10", gcode);
        Assert.Matches(@"(?m)^G1 E-1\.5\b", gcode);
    }

    [Fact]
    public void APauseAColourChangeAndAToolChangeAppearAtTheirLayers()
    {
        // 1.8 / 0.3 gives 6 layers, indices 0 to 5, so both layer 4 and layer 5 exist.
        var model = Boxes(0.3, (0, 10, 1.8));
        model.Layers[4].EventsBefore.Add(new LayerEvent(1.5, LayerEventKind.ColorChange, 0));
        model.Layers[5].Paths[0].Tool = 1;
        model.Thumbnails.Add((2, 2, [1, 2, 3]));
        var settings = Settings(("gcode_flavor", "marlin2"), ("pause_at_layers", 2));
        var gcode = GCode(model, Plan(model, settings), settings);

        // Fails when the text is absent instead of returning -1. The search is ordinal, so culture
        // plays no part.
        int At(string s) { var i = gcode.IndexOf(s, StringComparison.Ordinal); Assert.True(i >= 0, s); return i; }
        // The trailing newline keeps ";LAYER:2" from also matching longer layer numbers.
        Assert.InRange(At("; PAUSE at layer 2"), At(";LAYER:2\n"), At(";LAYER:3\n"));
        Assert.InRange(At("M601"), At("; PAUSE at layer 2"), At(";LAYER:3\n"));
        Assert.InRange(At("; COLOR_CHANGE at layer 4"), At(";LAYER:4\n"), At(";LAYER:5\n"));
        Assert.InRange(At("M600"), At("; COLOR_CHANGE at layer 4"), At(";LAYER:5\n"));
        Assert.InRange(At("; TOOL_CHANGE T0 -> T1"), At(";LAYER:5\n"), gcode.Length);
        // The thumbnail bytes 1, 2, 3 are Base64 "AQID", 4 characters.
        Assert.Contains("; thumbnail begin 2x2 4\n; AQID\n; thumbnail end", gcode);
    }

    [Fact]
    public void ATravelOverATallPartIsLiftedUntilTheHeadClearsIt()
    {
        // a 10 mm tower printed first, then a flat part beside it: the travel between them crosses the tower
        var model = Boxes(0.5, (-5, 10, 10), (20, 10, 0.5));
        ICollisionChecker checker = new CollisionChecker();
        double TravelTop(MotionResult m)
        {
            // The poses from the last extrusion on layer 19 to the first on layer 20 are the
            // travel between the parts.
            int last = m.Poses.FindLastIndex(p => p.Extruding && p.Layer == 19), next = m.Poses.FindIndex(p => p.Extruding && p.Layer == 20);
            return m.Poses.Skip(last).Take(next - last).Max(p => p.Z);
        }

        // (without the cancel-safe exits, which leave every object at the safe height)
        var low = Plan(model, Settings(("cancel_safe_exit", 0), ("travel_verify", 0)));
        var lifted = Plan(model, Settings(("cancel_safe_exit", 0)));

        Assert.InRange(TravelTop(low), 10, 12.5);
        // Checked with default settings, so travel checking is on here even though it was off when
        // planning.
        Assert.Contains(checker.Check(model, low, Settings(), NullProgress.Instance), w => w.Contains("printed part"));
        Assert.True(TravelTop(lifted) > 15, $"travel top {TravelTop(lifted)}");
        Assert.Empty(checker.Check(model, lifted, Settings(), NullProgress.Instance));
    }

    [Theory]
    [InlineData(30, true)]
    [InlineData(2, false)]
    public void APartTallerThanTheHeadClearanceCollidesWithTheHead(double height, bool collides)
    {
        // the part beside the first one is printed within the r40 disc's reach, 25 mm above the nozzle tip
        var model = Boxes(0.5, (-5, 10, height), (20, 10, 0.5));
        var settings = Settings();
        var motion = Plan(model, settings);
        var warnings = ((ICollisionChecker)new CollisionChecker()).Check(model, motion, settings, NullProgress.Instance);

        Assert.Equal(collides, warnings.Any(w => w.Contains("head disc r40")));
        // The planner's own collision poses have to agree with the checker's warnings.
        Assert.Equal(collides, motion.CollisionPoses.Count > 0);
    }

    [Fact]
    public void ATiltedNozzleLowOverTheBedPutsTheHeadIntoTheBed()
    {
        var model = new SlicedModel();
        var s = new Plane(0, 0.3, 0.3);
        var lt = new LayerToolpaths { Surface = s };
        var path = Path(s, [new(0, 0), new(10, 0)], closed: false);
        // A plane gives vertical axes, so the 45 degree tilt is forced onto both points.
        for (int i = 0; i < 2; i++) path.Points[i] = path.Points[i] with { N = new Vec3(1, 0, 1).Normalized() };
        lt.Paths.Add(path);
        model.Layers.Add(lt);
        var settings = Settings(("travel_verify", 0));

        var warnings = ((ICollisionChecker)new CollisionChecker()).Check(model, Plan(model, settings), settings, NullProgress.Instance);

        Assert.Contains(warnings, w => w.Contains("into the bed"));
    }
}
