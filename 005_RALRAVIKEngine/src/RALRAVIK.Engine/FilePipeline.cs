using System.Diagnostics;
using System.Globalization;
using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Engine.Calibration;
using RALRAVIK.Engine.Config;

namespace RALRAVIK.Engine;

/// <summary>Runs one plate through the bound modules to a G-code file: per object repair, plan, slice, classify and
/// support; then the plate's toolpaths, motion, checks, estimate and G-code. A second run reuses the per-object results
/// of objects whose geometry and read settings are unchanged.</summary>
public sealed class FilePipeline(ModuleSet mods, ModuleRegistry registry, PipelineOptions? options = null)
{
    public PipelineOptions Options { get; } = options ?? new PipelineOptions();

    private sealed record ObjectWork(string Hash, IReadOnlySet<string> Keys, string Fingerprint, MeshReport Mesh, TriangleMesh World,
        LayerPlan Plan, IReadOnlyList<LayerSlice> Slices, OverhangReport Overhangs, List<StageTiming> Timings, ModelObject Sliced);

    private readonly Dictionary<Guid, ObjectWork> _cache = new();

    public PipelineResult Run(Scene scene, string gcodePath, IProgressSink? progress = null)
    {
        progress ??= NullProgress.Instance;
        var total = Stopwatch.StartNew();
        scene = CalibrationGenerator.Prepare(scene, out var job);
        var objects = scene.Objects.Where(o => o.Printable).ToList();
        var timings = new List<StageTiming>();

        var work = new ObjectWork[objects.Count];
        Parallel.For(0, objects.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Options.MaxParallelObjects), CancellationToken = progress.Token },
            i => work[i] = PrepareObject(scene, objects[i], progress));
        // the support module's state of the object it ran last feeds the plate's adhesion: the objects run last to first,
        // so that it is the first object's, which runs again when it was reused and a later one ran
        for (int i = work.Length - 1, ran = 0; i >= 0; i--)
            if (work[i].Overhangs is null || ran > 0 && i == 0) { work[i] = SupportObject(work[i], scene.Effective(objects[i]), progress); ran++; }
        foreach (var w in work) timings.AddRange(w.Timings);

        // the plate
        var plate = scene.Effective(null);
        ExtruderSettings.Flatten(plate, scene, null, mods.Schema);
        plate.Values["plate_object_ids"] = string.Join(",", objects.Select(o => o.Id));
        var slices = work.SelectMany(w => w.Slices).ToList();
        if (Cfg.S(plate, EngineKeys.PrintSequence, "by_layer") != "by_object") slices = slices.OrderBy(s => s.Surface.Index).ToList();
        var model = Timed(timings, "toolpath", "", () => mods.Toolpath.Generate(slices, plate, progress));
        var owner = new Dictionary<ILayerSurface, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < work.Length; i++) foreach (var s in work[i].Slices) owner.TryAdd(s.Surface, i);
        for (int l = 0; l < model.Layers.Count; l++)
            if (model.Layers[l].Paths.Any(p => p.ObjectIndex < 0) && owner.TryGetValue(model.Layers[l].Surface, out int oi))
            {
                var one = new SlicedModel();
                one.Layers.Add(model.Layers[l]);
                model.Layers[l] = PlateAssembly.Labelled(one, oi).Layers[0];
                foreach (var p in model.Layers[l].Paths.Where(p => p.Role == PathRole.WipeTower && p.ObjectIndex == oi)) p.ObjectIndex = -1; // the plate's
            }
        model.Plan ??= work.Length == 1 ? work[0].Plan : null;
        var adhesion = mods.Support.Adhesion(slices, plate);
        if (model.Layers.Count > 0) model.Layers[0].Paths.InsertRange(0, adhesion);
        model.Layers.InsertRange(0, mods.Support.AdhesionLayers(slices, plate));
        model.ObjectNames.Clear();
        model.ObjectNames.AddRange(PlateAssembly.UniqueNames(objects.Select(o => o.Name)));
        var warnings = new List<string>();
        PlateAssembly.ApplyEvents(model, objects, warnings);
        job?.ApplyToToolpaths(model);
        if (Options.Thumbnails is { } thumbs)
        {
            var sizes = Cfg.S(plate, "thumbnails", "300x300").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('x')).Select(p => (int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture))).ToList();
            model.Thumbnails.AddRange(thumbs(scene, sizes).Select(t => (t.w, t.h, t.png)));
        }

        var motion = Timed(timings, "motion", "", () => mods.Motion.Plan(model, plate, progress));
        LayerIndexer.EnsureLayers(model, motion, mods.Kinematics);
        var collisions = Options.RunCollisionCheck ? Timed(timings, "collision", "", () => mods.Collision.Check(model, motion, plate, progress)) : [];
        if (collisions.Count > 0 && Cfg.S(plate, EngineKeys.CollisionCheck, "error") == "error")
            throw new InvalidOperationException($"the collision check found {collisions.Count} collision(s) (collision_check = error):\n  " + string.Join("\n  ", collisions));
        var estimate = Timed(timings, "estimate", "", () => mods.Analysis.Estimate(model, motion, plate));
        Timed(timings, "gcode", "", () =>
        {
            using var w = new StreamWriter(gcodePath);
            mods.GCode.Write(w, model, motion, plate);
            return 0;
        });

        var reports = new List<ObjectReport>();
        for (int i = 0; i < objects.Count; i++)
        {
            var o = objects[i]; var w = work[i];
            var own = OfObject(model, i);
            var eff = scene.Effective(o);
            reports.Add(new ObjectReport
            {
                Id = o.Id, Name = model.ObjectNames[i], Mesh = w.Mesh, Plan = w.Plan, Overhangs = w.Overhangs,
                Strength = Options.RunStrength ? Timed(timings, "strength", o.Name, () => mods.Analysis.Strength(own, w.World, eff)) : null,
                Layers = own.Layers.Count, SupportAreaMm2 = w.Slices.Sum(s => PolyOps.Area(s.SupportAreas)), Bounds = w.World.Bounds(),
                PartLift = Call(mods.Support, "PartLift", eff) as double? ?? 0, Toolpaths = own, Slices = w.Slices,
            });
        }
        warnings.InsertRange(0, model.Warnings.Concat(work.SelectMany(w => w.Slices.SelectMany(s => s.Warnings))).Distinct());
        return new PipelineResult
        {
            Job = new SliceJobResult(model, motion, estimate, warnings, gcodePath),
            Objects = reports, Collisions = collisions, Timings = timings, Modules = registry.Bindings,
            Validation = objects.SelectMany(o => ExtruderSettings.Validate(scene, o, mods.Schema)).Distinct().ToList(),
            PlateEstimate = Call(mods.Analysis, "EstimatePlate", scene, model, motion),
            WipeTower = WipeTowerInfo.Of(model) ?? (ExtruderSettings.Count(scene) > 1 ? WipeTowerInfo.Estimate(plate, ExtruderSettings.Count(scene)) : null),
            TotalSeconds = total.Elapsed.TotalSeconds,
        };
    }

    /// <summary>Repair, plan, slice and classify one object, or its results of the last run when its geometry and the
    /// settings it read are unchanged. The slicer gets a copy of the object lifted by the support module's part lift
    /// (a raft), its volumes repaired one by one where the repair report lists fixes.</summary>
    private ObjectWork PrepareObject(Scene scene, ModelObject o, IProgressSink progress)
    {
        var eff = scene.Effective(o);
        var hash = Hashing.Object(o);
        lock (_cache)
            if (Options.Incremental && _cache.TryGetValue(o.Id, out var last) && last.Hash == hash && SettingsTracker.Fingerprint(eff, last.Keys) == last.Fingerprint)
                return last with { Timings = last.Timings.Select(t => t with { Seconds = 0, Cached = true }).ToList() };

        var w = new ObjectWork(hash, new HashSet<string>(StringComparer.Ordinal), "", null!, null!, null!, [], null!, [], o);
        MeshReport report = null!;
        var sliced = Stage(w, eff, "repair", c =>
        {
            mods.Repair.Repair(o.WorldMesh(), out report);
            bool fixes = report.Fixes.Any(f => f != "no problems found");
            var copy = new ModelObject { Id = o.Id, Name = o.Name, SourcePath = o.SourcePath, Extruder = o.Extruder, Printable = o.Printable,
                Transform = Transform3.Translation(new Vec3(0, 0, Call(mods.Support, "PartLift", c) as double? ?? 0)) * o.Transform };
            foreach (var (k, v) in o.Overrides.Values) copy.Overrides.Values[k] = v;
            copy.LayerRangeOverrides.AddRange(o.LayerRangeOverrides);
            copy.LayerEvents.AddRange(o.LayerEvents);
            foreach (var v in o.Volumes)
            {
                var vc = new ModelVolume { Name = v.Name, Kind = v.Kind, Extruder = v.Extruder, Mesh = v.Mesh, Transform = v.Transform };
                foreach (var (k, val) in v.Overrides.Values) vc.Overrides.Values[k] = val;
                foreach (var (k, paint) in v.Paint) vc.Paint[k] = paint;
                // Core's repair rebases the paint onto the repaired volume
                if (fixes && v.Kind == VolumeKind.Model && Call(mods.Repair, "RepairVolume", vc) is null) vc.Mesh = mods.Repair.Repair(vc.Mesh, out _);
                copy.Volumes.Add(vc);
            }
            return copy;
        });
        var world = sliced.WorldMesh();
        var plan = Stage(w, eff, "plan", c => mods.Planner.Plan(world, c, progress));
        var slices = Stage(w, eff, "slice", c => mods.Slicer.Slice(sliced, plan, c, progress));
        Stage(w, eff, "classify", c => { mods.Classifier.Classify(slices, sliced, c, progress); return 0; });
        return w with { Mesh = report, World = world, Plan = plan, Slices = slices, Sliced = sliced };
    }

    /// <summary>Overhangs and support of one object; the support module keeps state from the overhang analysis to
    /// the generation and on to the plate's adhesion, so the objects come here one by one.</summary>
    private ObjectWork SupportObject(ObjectWork w, ConfigSet eff, IProgressSink progress)
    {
        w.Timings.RemoveAll(t => t.Cached && t.Stage is "overhangs" or "support");   // a reused object running again
        var overhangs = Stage(w, eff, "overhangs", c => mods.Support.AnalyseOverhangs(w.World, w.Plan, c, w.Sliced));
        Stage(w, eff, "support", c => { mods.Support.Generate(w.Slices, w.World, c, progress, w.Sliced); return 0; });
        w = w with { Overhangs = overhangs, Fingerprint = SettingsTracker.Fingerprint(eff, w.Keys) };
        lock (_cache) _cache[w.Sliced.Id] = w;
        return w;
    }

    /// <summary>Runs one stage of an object, recording its time and the settings it read.</summary>
    private static T Stage<T>(ObjectWork w, ConfigSet eff, string stage, Func<ConfigSet, T> body)
    {
        var sw = Stopwatch.StartNew();
        var (result, read) = SettingsTracker.Track(eff, body);
        ((HashSet<string>)w.Keys).UnionWith(read);
        w.Timings.Add(new StageTiming(stage, w.Sliced.Name, sw.Elapsed.TotalSeconds, false, read.Count));
        return result;
    }

    private static T Timed<T>(List<StageTiming> timings, string stage, string obj, Func<T> body)
    {
        var sw = Stopwatch.StartNew();
        var r = body();
        timings.Add(new StageTiming(stage, obj, sw.Elapsed.TotalSeconds, false, 0));
        return r;
    }

    /// <summary>The paths of one object, layer by layer.</summary>
    private static SlicedModel OfObject(SlicedModel model, int index)
    {
        var own = new SlicedModel { Plan = model.Plan };
        foreach (var l in model.Layers)
        {
            var paths = l.Paths.Where(p => p.ObjectIndex == index).ToList();
            if (paths.Count == 0) continue;
            var copy = new LayerToolpaths { Surface = l.Surface, FanPercent = l.FanPercent, NozzleTempC = l.NozzleTempC };
            copy.Paths.AddRange(paths);
            own.Layers.Add(copy);
        }
        return own;
    }

    /// <summary>A member a module offers beyond its contract (the engine does not reference the modules).</summary>
    private static object? Call(object module, string method, params object[] args)
        => module.GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray())?.Invoke(module, args);
}
