/*
 * Runs the command-line program in-process and checks its exit code, its printed report and the
 * files it writes. Each test writes mesh models to fresh temporary directories, calls Program.Main
 * with console output captured, and then inspects the text or reads the G-code and projects back.
 * The cases cover slicing, arranging several models, mesh and project round trips, orientation,
 * conical processes, profile directories and error exits.
 */
using RALRAVIK.Cli;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Engine;
using Xunit;

namespace RALRAVIK.Tests;

/// <summary>
/// Console.SetOut and SetError are process-wide, so tests that swap them must not run at the same
/// time.
/// </summary>
[CollectionDefinition("console", DisableParallelization = true)]
public class ConsoleCollection;

[Collection("console")]
public class CliTests
{
    /// <summary>
    /// Swaps the console streams for string writers and restores the old ones in finally, so a
    /// failing call cannot leave the console redirected for later tests.
    /// </summary>
    static (int Code, string Out, string Err) Cli(params string[] args)
    {
        var (o, e) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(o); Console.SetError(e);
        try { return (Program.Main(args), o.ToString(), e.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    static string Model(TriangleMesh mesh, string name)
    {
        // Each model gets its own directory, so the default G-code written next to it cannot
        // collide with another test's output.
        var dir = Path.Combine(Path.GetTempPath(), "ralravik-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".stl");
        MeshIO.Write(path, mesh, name);
        return path;
    }

    [Fact]
    public void SlicesABoxAndReportsBindingsObjectEstimateAndTimings()
    {
        var box = Model(MeshPrimitives.Box(20, 20, 20), "box");
        var (code, o, _) = Cli(box);
        Assert.Equal(0, code);
        var gcode = Path.ChangeExtension(box, ".gcode");
        var moves = GCode.Extrusions(gcode);
        // The 20 mm box must reach a top extrusion height within 0.3 mm of 20 and have at least 90
        // distinct layers.
        Assert.Equal(20, moves.Max(m => m.Z), 0.3);
        Assert.True(moves.GroupBy(m => m.Layer).Count() >= 90);
        Assert.Matches(@"IToolpathGenerator +<- RALRAVIK\.Toolpath\.ToolpathGenerator", o);
        Assert.Matches(@"object 'box': 8 vertices, 12 triangles, closed", o);
        // The cost must be printed with exactly two decimal places.
        Assert.Matches(@"estimate: .*cost ₹\d+\.\d\d", o);
        Assert.Contains("timing: gcode", o);
        Assert.Contains("wrote " + gcode, o);
    }

    [Fact]
    public void TwoModelsAreArrangedApart()
    {
        var (code, o, _) = Cli(Model(MeshPrimitives.Cube(10), "cube"), Model(MeshPrimitives.Cylinder(6, 8, 32), "cyl"),
            "-o", CoreTests.Temp(".gcode"));
        Assert.Equal(0, code);
        // Captures the minimum and maximum X of each object's bounds, then sorts the objects by
        // minimum X; the models are apart only if the first one ends before the second one starts
        // along X.
        var xs = System.Text.RegularExpressions.Regex.Matches(o, @"bounds \(([-\d.]+), [-\d.]+, [-\d.]+\) \.\. \(([-\d.]+),")
            .Select(m => (Min: double.Parse(m.Groups[1].Value), Max: double.Parse(m.Groups[2].Value))).OrderBy(b => b.Min).ToList();
        Assert.Equal(2, xs.Count);
        Assert.True(xs[0].Max < xs[1].Min);
    }

    [Theory]
    [InlineData(".stl")]
    [InlineData(".3mf")]
    public void StagedPlateIsWrittenAndLoadsBack(string ext)
    {
        var output = CoreTests.Temp(ext);
        Assert.Equal(0, Cli(Model(MeshPrimitives.Cube(10), "cube"), Model(MeshPrimitives.Cube(6), "small"), "-o", output).Code);
        var (code, o, _) = Cli(output, "-o", CoreTests.Temp(".gcode"));
        Assert.Equal(0, code);
        // A reported volume of 1216 mm3, which is 1000 + 216, shows that both cubes were written
        // to the file and read back.
        Assert.Contains("volume 1216 mm3", o);
    }

    [Fact]
    public void ProjectKeepsItsPlacementAndTheNamedProcess()
    {
        var output = CoreTests.Temp(".ralravik");
        Assert.Equal(0, Cli(Model(MeshPrimitives.Cube(10), "cube"), Model(MeshPrimitives.Cube(6), "small"), "-o", output).Code);
        var project = ProjectIO.Load(output);
        // The 6 mm cube moved to (60, 40, 0) should report bounds 57..63 in X, 37..43 in Y and
        // 0..6 in Z, as the assertion below expects.
        project.Plates[0].Objects.Single(x => x.Name == "small").Transform = Transform3.Translation(new Vec3(60, 40, 0));
        // The save that follows must still succeed while this leftover file is present.
        File.WriteAllText(output + ".saving", "");   // left by a save that failed
        ProjectIO.Save(output, project);
        // "Conical" is only part of the profile name; the report must show the full name it
        // resolved to, and the layer strategy must be conical.
        var (code, o, _) = Cli(output, "--process", "Conical", "-o", CoreTests.Temp(".gcode"));
        Assert.Equal(0, code);
        Assert.Contains("volume 1000 mm3", o);
        Assert.Contains("volume 216 mm3", o);
        Assert.Contains("bounds (57, 37, 0) .. (63, 43, 6)", o);
        Assert.Contains("process '0.20mm Conical 5-axis'", o);
        Assert.Contains("(conical)", o);

        var joined = CoreTests.Temp(".ralravik");   // a model added to the project is arranged clear of its objects
        Assert.Equal(0, Cli(output, Model(MeshPrimitives.Cube(10), "extra"), "-o", joined).Code);
        var boxes = ProjectIO.Load(joined).Plates[0].Objects.Select(x => x.WorldMesh().Bounds()).ToList();
        Assert.Equal(3, boxes.Count);
        // Each box may overlap only itself in X and Y, so the added cube must have been placed
        // clear of both project objects.
        Assert.All(boxes, a => Assert.Single(boxes, b => a.Min.X < b.Max.X && b.Min.X < a.Max.X && a.Min.Y < b.Max.Y && b.Min.Y < a.Max.Y));
    }

    [Fact]
    public void OrientLaysAModelDownOnALargeFace()
    {
        var slab = Model(MeshPrimitives.Box(2, 10, 40), "slab");
        var (_, plain, _) = Cli(slab, "-o", CoreTests.Temp(".gcode"));
        var (code, oriented, _) = Cli(slab, "--orient", "-o", CoreTests.Temp(".gcode"));
        Assert.Equal(0, code);
        // Unoriented, the 2 x 10 x 40 slab stands upright with its top at 40.
        Assert.Contains("(1, 5, 40)", plain);
        // After orienting, no bounds line may end at a height of 40, so the slab no longer stands
        // on its small face.
        Assert.DoesNotContain(", 40)", oriented);
    }

    [Fact]
    public void ConicalProcessTiltsTheHead()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralravik-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "processes"));
        // The profile inherits the conical process and only changes collision_check to warn.
        File.WriteAllText(Path.Combine(dir, "processes", "warn.json"),
            """{"name": "Conical, collisions reported", "inherits": "0.20mm Conical 5-axis", "values": {"collision_check": "warn"}}""");
        var (gcode, cup) = (CoreTests.Temp(".gcode"), Model(MeshPrimitives.Cone(5, 12, 8, 32), "cup"));
        var (code, _, err) = Cli(cup, "--process", "Conical", "-o", gcode);
        Assert.Equal(1, code);   // collision_check = error, the default
        Assert.Contains("into the bed", err);
        (code, var o, _) = Cli(cup, "--profiles", dir, "--process", "collisions reported", "-o", gcode);
        Assert.Equal(0, code);
        Assert.Contains("into the bed", o);
        Assert.Contains("(conical)", o);
        var moves = GCode.Extrusions(gcode);
        // The G-code must tilt B by more than 10 somewhere and use more than ten distinct rounded
        // C values.
        Assert.Contains(moves, m => Math.Abs(m.B) > 10);
        Assert.True(moves.Select(m => Math.Round(m.C)).Distinct().Count() > 10);
    }

    [Fact]
    public void CalibrationProfileInTheProfilesDirectorySlicesTheTower()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralravik-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "processes"));
        File.WriteAllText(Path.Combine(dir, "processes", "tower.json"),
            """{"name": "Tower", "inherits": "0.20mm Standard", "values": {"calibration_mode": "temperature_tower"}}""");
        var gcode = CoreTests.Temp(".gcode");
        var (code, o, _) = Cli(Model(MeshPrimitives.Cube(10), "cube"), "--profiles", dir, "--process", "Tower", "-o", gcode);
        Assert.Equal(0, code);
        Assert.Contains("object 'temperature tower'", o);
        var temps = File.ReadLines(gcode).Where(l => l.StartsWith("M104 S") && l.Contains("temperature tower")).ToList();
        // Exactly eight temperature changes carry the calibration tag, and the last one sets 190
        // for block 9.
        Assert.Equal(8, temps.Count);
        Assert.EndsWith("S190 ; calibration: temperature tower block 9", temps[^1]);
    }

    [Fact]
    public void MistakesEndWithTheirExitCodeAndSayWhy()
    {
        // A missing model file and an unknown printer are ordinary failures with exit code 1,
        // while giving no arguments is a usage mistake with exit code 2 and the usage text.
        var missing = Cli("/nonexistent/model.stl");
        Assert.Equal(1, missing.Code);
        Assert.Contains("model not found", missing.Err);
        var unknown = Cli(Model(MeshPrimitives.Cube(5), "cube"), "--printer", "no such printer");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("no printer profile 'no such printer'", unknown.Err);
        var none = Cli();
        Assert.Equal(2, none.Code);
        Assert.Contains("usage:", none.Err);
    }
}
