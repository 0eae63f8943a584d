using System.Globalization;
using RALRAVIK.Contracts;
using RALRAVIK.Core;
using RALRAVIK.Engine;
using RALRAVIK.Engine.Fallbacks;
using RALRAVIK.Engine.Samples;
using Xunit;

namespace RALRAVIK.Tests;

/// <summary>Extruding moves of a G-code file: layer, position, axes.</summary>
internal sealed record Move(int Layer, double X, double Y, double Z, double B, double C);

internal static class GCode
{
    public static List<Move> Extrusions(string path)
    {
        var moves = new List<Move>();
        int layer = -1;
        bool relative = false;
        double x = 0, y = 0, z = 0, b = 0, c = 0, e = 0;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Split(';')[0].Trim();
            if (raw.StartsWith(";LAYER:")) layer = int.Parse(raw[7..], CultureInfo.InvariantCulture);
            if (line == "M83") relative = true;
            if (line == "M82") relative = false;
            if (line.StartsWith("G92")) e = 0;
            if (!line.StartsWith("G1 ") && !line.StartsWith("G0 ")) continue;
            double ne = e;
            foreach (var w in line.Split(' ').Skip(1).Where(w => w.Length > 1))
            {
                double v = double.Parse(w[1..], CultureInfo.InvariantCulture);
                switch (w[0]) { case 'X': x = v; break; case 'Y': y = v; break; case 'Z': z = v; break; case 'B': b = v; break; case 'C': c = v; break; case 'E': ne = relative ? e + v : v; break; }
            }
            if (ne > e + 1e-9) moves.Add(new Move(layer, x, y, z, b, c));
            e = ne;
        }
        return moves;
    }
}

public class EngineTests
{
    internal static Scene Scene(ModuleSet mods, params TriangleMesh[] meshes)
    {
        var s = new Scene
        {
            Printer = SceneTools.DefaultProfile(mods.Profiles.Printers, "printer"),
            Filament = SceneTools.DefaultProfile(mods.Profiles.Filaments, "filament"),
            Process = SceneTools.DefaultProfile(mods.Profiles.Processes, "process"),
        };
        for (int i = 0; i < meshes.Length; i++) s.Objects.Add(CoreTests.Obj(meshes[i], "part" + i));
        SceneTools.Arrange(s);
        return s;
    }

    [Fact]
    public void PipelineSlicesAPlateToGCodeAndReportsEveryStage()
    {
        var registry = new ModuleRegistry();
        var mods = registry.Create();
        var scene = Scene(mods, MeshPrimitives.Box(10, 10, 4));
        var path = CoreTests.Temp(".gcode");

        var r = new FilePipeline(mods, registry).Run(scene, path);

        var moves = GCode.Extrusions(path);
        var layers = moves.GroupBy(m => m.Layer).Select(g => g.Max(m => m.Z)).ToList();
        Assert.True(layers.Count >= 15);
        Assert.Equal(layers.OrderBy(z => z), layers);
        Assert.Equal(4, moves.Max(m => m.Z), 0.3);
        var o = Assert.Single(r.Objects);
        Assert.Equal(layers.Count, o.Layers);
        Assert.True(o.Mesh.Manifold);
        Assert.Equal(10, o.Bounds.Size.X, 6);
        Assert.True(r.Job.Estimate.TimeS > 0 && r.Job.Estimate.FilamentMm > 0);
        Assert.Equal(path, r.Job.GCodePath);
        Assert.Equal(registry.Bindings, r.Modules);
        Assert.Equal(["repair", "plan", "slice", "classify", "overhangs", "support"], r.Timings.Where(t => t.Object == "part0" && t.Stage != "strength").Select(t => t.Stage));
        Assert.Contains(r.Timings, t => t.Stage == "gcode");
    }

    [Fact]
    public void SecondRunReusesObjectsWhoseGeometryAndReadSettingsAreUnchanged()
    {
        var registry = new ModuleRegistry();
        var mods = registry.Create();
        var scene = Scene(mods, MeshPrimitives.Box(8, 8, 2), MeshPrimitives.Cylinder(4, 2, 24));
        var pipeline = new FilePipeline(mods, registry, new PipelineOptions { RunCollisionCheck = false, RunStrength = false });
        var first = pipeline.Run(scene, CoreTests.Temp(".gcode"));
        Assert.DoesNotContain(first.Timings, t => t.Cached);

        var again = pipeline.Run(scene, CoreTests.Temp(".gcode"));
        Assert.All(again.Timings.Where(t => t.Object != ""), t => Assert.True(t.Cached));
        Assert.Equal(first.Objects[0].Layers, again.Objects[0].Layers);

        scene.Objects[1].Overrides.Set("layer_height", 0.1);
        scene.Objects[0].Transform = Transform3.Translation(new Vec3(-1, 0, 0)) * scene.Objects[0].Transform;
        var changed = pipeline.Run(scene, CoreTests.Temp(".gcode"));
        Assert.DoesNotContain(changed.Timings, t => t.Cached);
        Assert.True(changed.Objects[1].Layers > 1.5 * first.Objects[1].Layers);
    }

    [Fact]
    public void RepairedMeshIsSlicedWithoutChangingTheObject()
    {
        var registry = new ModuleRegistry();
        var mods = registry.Create();
        var open = MeshPrimitives.Box(new Vec3(0, 0, 0), new Vec3(10, 10, 3), 2);
        open = MeshMath.Subset(open, Enumerable.Range(0, open.Triangles.Count).Where(t => open.Normal(t).Z < 0.9));
        var scene = Scene(mods, open);
        var r = new FilePipeline(mods, registry, new PipelineOptions { RunCollisionCheck = false }).Run(scene, CoreTests.Temp(".gcode"));

        Assert.Same(open, scene.Objects[0].Volumes[0].Mesh);
        Assert.Contains(r.Objects[0].Mesh.Fixes, f => f.StartsWith("filled"));
        Assert.True(r.Objects[0].Mesh.Manifold);
        Assert.Equal(3, r.Objects[0].Slices.Max(s => s.Surface.To3D(Vec2.Zero).Z), 0.3);
    }

    [Fact]
    public void EveryPartIsSlicedWithItsExtruderAndPaint()
    {
        var registry = new ModuleRegistry();
        var mods = registry.Create();
        var ladder = SampleModels.OverhangTest();   // its flat ledge needs support, and support is off: only paint enforces it
        var part = new ModelVolume { Name = "ladder", Mesh = ladder, Extruder = 2, Transform = Transform3.Translation(new Vec3(5, 0, 0)) };
        part.Paint["support"] = Enumerable.Range(0, ladder.Triangles.Count).Select(t => (byte)(ladder.Normal(t).Z < -0.8 ? 1 : 0)).ToArray();
        var obj = new ModelObject { Name = "two parts", Volumes = { new ModelVolume { Name = "box", Mesh = MeshPrimitives.Box(new Vec3(-20, -5, 0), new Vec3(-15, 5, 10)) }, part } };
        var scene = Scene(mods);
        scene.Objects.Add(obj);
        var path = CoreTests.Temp(".gcode");
        var r = new FilePipeline(mods, registry, new PipelineOptions { RunCollisionCheck = false, RunStrength = false }).Run(scene, path);

        Assert.Equal(2, File.ReadLines(path).Where(l => l.StartsWith('T')).Select(l => l.Split(' ')[0]).Distinct().Count());
        Assert.True(r.Objects[0].SupportAreaMm2 > 0);
    }

    [Fact]
    public void PartIsSlicedAboveTheRaft()
    {
        var registry = new ModuleRegistry();
        var mods = registry.Create();
        var scene = Scene(mods, MeshPrimitives.Cube(5));
        scene.Process = new ConfigSet("raft", scene.Process);
        scene.Process.Set("raft_layers", 3);
        var o = new FilePipeline(mods, registry, new PipelineOptions { RunCollisionCheck = false, RunStrength = false }).Run(scene, CoreTests.Temp(".gcode")).Objects[0];
        Assert.True(o.PartLift > 0);
        Assert.True(o.Slices.Min(s => s.Surface.To3D(Vec2.Zero).Z) > o.PartLift);
    }

    [Fact]
    public void CalibrationProcessSlicesTheCalibrationScene()
    {
        var registry = new ModuleRegistry();
        var mods = registry.Create();
        var scene = Scene(mods, MeshPrimitives.Cube(5));
        scene.Process = new ConfigSet("tower", scene.Process);
        scene.Process.Set("calibration_mode", "temperature_tower");
        var r = new FilePipeline(mods, registry, new PipelineOptions { RunCollisionCheck = false, RunStrength = false }).Run(scene, CoreTests.Temp(".gcode"));
        Assert.Equal("temperature tower", Assert.Single(r.Objects).Name);
        Assert.True(r.Objects[0].Bounds.Size.Z > 50);
    }

    [Fact]
    public void CalibrationScheduleSetsTheTowerTemperatures()
    {
        var s = new ConfigSet("tower");
        s.Set("calibration_mode", "temperature_tower");
        s.Set("calibration_schedule", "temperature: 0=230, 5=220, 10=210");
        var job = RALRAVIK.Engine.Calibration.CalibrationGenerator.FromSettings(s)!;
        var temps = job.Objects[0].LayerEvents.Where(e => e.Text.StartsWith("M104")).Select(e => (e.Z, e.Text));
        Assert.Equal(new[] { (5.0, "M104 S220 ; calibration: schedule"), (10.0, "M104 S210 ; calibration: schedule") }, temps);

        // the first range's retraction is set at the start too
        s.Set("calibration_mode", "retraction_tower");
        s.Set("calibration_schedule", "retract_length: 0=0.5, 5=1");
        job = RALRAVIK.Engine.Calibration.CalibrationGenerator.FromSettings(s)!;
        Assert.Equal(new[] { 0.0, 5.0 }, job.Objects[0].LayerEvents.Where(e => e.Text.StartsWith("M207")).Select(e => e.Z));
    }

    [Fact]
    public void UserProfileFindsItsParentWhateverTheFileOrder()
    {
        // The same two file names in two folders: whichever order a folder lists them in, one child comes before its parent.
        var dir = Path.Combine(Path.GetTempPath(), "ralravik-" + Guid.NewGuid().ToString("N"));
        foreach (var (folder, a, b) in new[]
        {
            ("processes", """{"name": "Fine child", "inherits": "Fine", "values": {}}""", """{"name": "Fine", "values": {"layer_height": "0.1"}}"""),
            ("filaments", """{"name": "Hot", "values": {"temperature": "230"}}""", """{"name": "Hot child", "inherits": "Hot", "values": {}}"""),
        })
        {
            Directory.CreateDirectory(Path.Combine(dir, folder));
            File.WriteAllText(Path.Combine(dir, folder, "a.json"), a);
            File.WriteAllText(Path.Combine(dir, folder, "b.json"), b);
        }

        var store = new ModuleRegistry(new RegistryOptions { ProfilesDirectory = dir }).Create().Profiles;
        Assert.Equal(0.1, SceneTools.FindProfile(store.Processes, "Fine child", "process").Float("layer_height"));
        Assert.Equal(230, SceneTools.FindProfile(store.Filaments, "Hot child", "filament").Float("temperature"));
    }

    [Fact]
    public void SavedProfileKeepsItsParentWhenReadBack()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralravik-" + Guid.NewGuid().ToString("N"));
        var store = new FallbackProfileStore(dir);
        var fine = new ConfigSet("Fine", store.Get(SettingScope.Process, "0.20mm Standard"));
        fine.Set("layer_height", 0.1);
        store.Save(SettingScope.Process, fine);

        var back = new FallbackProfileStore(dir).Get(SettingScope.Process, "Fine");
        Assert.Equal("0.20mm Standard", back.Parent?.Name);
        Assert.Equal("planar", back.Str("slicing_mode"));
        Assert.Equal(0.1, back.Float("layer_height"));
    }
}
