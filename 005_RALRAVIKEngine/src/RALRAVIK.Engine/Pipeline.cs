using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine;

/// <summary>Staging (profile lookup, model load, arrangement) for the GUI and CLI.</summary>
public static class SceneTools
{
    /// <summary>Loads meshes, sets each ModelObject's SourcePath, and drops flat-lying models to the bed.</summary>
    public static List<ModelObject> Load(ModuleSet mods, IEnumerable<string> paths)
    {
        var list = new List<ModelObject>();
        foreach (var p in paths)
        {
            if (!File.Exists(p)) throw new FileNotFoundException("model not found: " + p, p);
            var neutral = mods.ImporterFor(p).Read(p);
            // The name and path from the importer are kept; the file name and path are only
            // fallbacks.
            if (string.IsNullOrEmpty(neutral.Name)) neutral.Name = Path.GetFileNameWithoutExtension(p);
            if (string.IsNullOrEmpty(neutral.SourcePath)) neutral.SourcePath = p;
            // Every loaded model is centered on the bed, so several models overlap until Arrange
            // runs.
            PlaceOnBed(neutral, true);
            list.Add(neutral);
        }
        return list;
    }

    /// <summary>Lifts the object onto the build plate; <paramref name="center"/> also centers it on the bed.</summary>
    public static void PlaceOnBed(ModelObject o, bool center)
    {
        var b = o.WorldMesh().Bounds();
        if (b.IsEmpty) return;
        // Centers the XY bounding-box midpoint on the origin and lifts the lowest point to Z=0.
        // For X bounds 10..30 and minimum Z -2, the shift is (-20, ·, +2).
        var t = new Vec3(center ? -(b.Min.X + b.Max.X) / 2 : 0, center ? -(b.Min.Y + b.Max.Y) / 2 : 0, -b.Min.Z);
        // The translation is multiplied on the left, so it moves the already-transformed world
        // mesh instead of the local mesh.
        o.Transform = Transform3.Translation(t) * o.Transform;
    }

    /// <summary>Rotates each object to the orientation chosen by the analysis module, about its own center,
    /// then sets it on the bed without re-centering it.</summary>
    public static void AutoOrient(ModuleSet mods, Scene scene, Vec3? load = null)
    {
        foreach (var o in scene.Objects)
        {
            var world = o.WorldMesh();
            var c = world.Bounds().Center;
            // The analysis sees the mesh shifted to put its bounds center at the origin, so the
            // returned rotation pivots about that center.
            var rot = mods.Analysis.AutoOrient(world.Transformed(Transform3.Translation(-c)), scene.Effective(o), load);
            // rot rotates about the center: new world = R(world-c)+c, placed before the existing transform.
            o.Transform = Transform3.Translation(c) * rot * Transform3.Translation(-c) * o.Transform;
            // Rotating can push part of the mesh below Z=0, so only the lift is reapplied; XY
            // stays where the earlier placement put it.
            PlaceOnBed(o, center: false);
        }
    }

    /// <summary>Grid-arranges the printable objects XY-centered on the bed, Z on the bed; one object at origin.</summary>
    public static void Arrange(Scene scene, double gap = 6)
    {
        var objs = scene.Objects.Where(o => o.Printable).ToList();
        if (objs.Count == 0) return;
        // Every printable object is centered on the origin first, so the grid offsets below are
        // absolute positions on the bed.
        foreach (var o in objs) PlaceOnBed(o, true);
        if (objs.Count == 1) return;
        var sizes = objs.Select(o => o.WorldMesh().Bounds().Size).ToList();
        // For 5 objects, cols = ceil(√5) = 3 and rows = ceil(5/3) = 2.
        int cols = (int)Math.Ceiling(Math.Sqrt(objs.Count)), rows = (int)Math.Ceiling((double)objs.Count / cols);
        // The pitch is uniform and comes from the largest footprint plus the gap, so no two cells
        // overlap whichever objects land in them.
        var pitchX = sizes.Max(s => s.X) + gap;
        var pitchY = sizes.Max(s => s.Y) + gap;
        for (int i = 0; i < objs.Count; i++)
        {
            int col = i % cols, row = i / cols;
            // The grid is centered on the origin, and row 0 is at +Y. With cols = 3, the columns
            // sit at -pitchX, 0 and +pitchX.
            var t = new Vec3((col - (cols - 1) / 2.0) * pitchX, ((rows - 1) / 2.0 - row) * pitchY, 0);
            objs[i].Transform = Transform3.Translation(t) * objs[i].Transform;
        }
    }

    /// <summary>The preferred default profile name of each kind.</summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultProfileNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["printer"] = "RALRAVIK-250 (0.4 nozzle)",
            ["filament"] = "Generic PLA",
            ["process"] = "0.20 Standard @RALRAVIK 0.4",
        };

    /// <summary>The representative profile of each kind: the preferred name when present, else the shortest
    /// non-experimental name containing the preferred terms.</summary>
    public static ConfigSet DefaultProfile(IReadOnlyList<ConfigSet> list, string kind)
    {
        if (list.Count == 0) throw new ArgumentException("no " + kind + " profiles available");
        // A case-sensitive exact name wins over a case-insensitive one when both exist.
        if (DefaultProfileNames.TryGetValue(kind, out var want)
            && (list.FirstOrDefault(p => p.Name == want) ?? list.FirstOrDefault(p => string.Equals(p.Name, want, StringComparison.OrdinalIgnoreCase))) is { } named)
            return named;
        // experimental-flagged, calibration and base profiles are not picked as defaults.
        static bool IsExperimental(ConfigSet c) => (c.Values.TryGetValue("printer_experimental", out var flag) && (flag == "1" || flag == "true"))
            || c.Name.Contains("future", StringComparison.OrdinalIgnoreCase)
            || c.Name.Contains("experimental", StringComparison.OrdinalIgnoreCase)
            || c.Name.StartsWith("Calibration", StringComparison.OrdinalIgnoreCase)
            || c.Name.EndsWith(" base", StringComparison.OrdinalIgnoreCase);
        var pool = list.Where(c => !IsExperimental(c)).ToList();
        // If every profile is filtered out, all of them are considered again, so the pool is never
        // empty here.
        if (pool.Count == 0) pool = list.ToList();
        string[][] termsets = kind.ToLowerInvariant() switch
        {
            "filament" => [["Generic PLA"], ["PLA"]],
            "process" => [["0.20", "Standard"], ["Standard"], ["0.20"]],
            _ => [["0.4"]],
        };
        // Term sets are tried in order, and the first set with any match wins. Shortest name, then
        // ordinal order, keeps the pick deterministic.
        foreach (var terms in termsets)
            if (pool.Where(c => terms.All(t => c.Name.Contains(t, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(c => c.Name.Length).ThenBy(c => c.Name, StringComparer.Ordinal).FirstOrDefault() is { } pick)
                return pick;
        // If no term set matches, the first non-filtered profile in list order is used.
        return pool[0];
    }

    /// <summary>Resolve a profile by name: exact match, then case-insensitive exact, then a unique
    /// (case-insensitive) substring; <paramref name="kind"/> labels the error ("printer", "filament", ...).</summary>
    public static ConfigSet FindProfile(IReadOnlyList<ConfigSet> list, string name, string kind)
    {
        var exact = list.FirstOrDefault(p => p.Name == name)
            ?? list.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        // An exact match returns before this, even if other names contain it. An empty name is
        // contained in every name, so it is ambiguous whenever there is more than one profile.
        var hits = list.Where(p => p.Name.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count == 1) return hits[0];
        if (hits.Count > 1) throw new ArgumentException($"{kind} profile '{name}' is ambiguous: {string.Join(", ", hits.Select(s => "'" + s.Name + "'"))}");
        throw new ArgumentException($"no {kind} profile '{name}'. Available: {string.Join(", ", list.Select(s => "'" + s.Name + "'"))}");
    }
}

/// <summary>Per-stage tuning for the file pipeline.</summary>
public sealed class PipelineOptions
{
    public bool Incremental { get; set; } = true;
    public bool RunCollisionCheck { get; set; } = true;
    public bool RunStrength { get; set; } = true;
    /// <summary>
    /// Half the logical processors, but at least 1 on a single-processor machine.
    /// </summary>
    public int MaxParallelObjects { get; set; } = Math.Max(1, Environment.ProcessorCount / 2);
    /// <summary>Supplies PNG thumbnails: (scene, {width,height} sizes) -> one byte[] per size.</summary>
    public Func<Scene, IReadOnlyList<(int w, int h)>, IReadOnlyList<(int w, int h, byte[] png)>>? Thumbnails { get; set; }
}

public sealed record StageTiming(string Stage, string Object, double Seconds, bool Cached, int KeysRead);

/// <summary>Per-object result of the file pipeline: mesh health, the sliced plan and any analyses.</summary>
public sealed class ObjectReport
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public MeshReport Mesh { get; set; } = null!;
    public LayerPlan Plan { get; set; } = null!;
    public OverhangReport? Overhangs { get; set; }
    public StrengthReport? Strength { get; set; }
    public int Layers { get; set; }
    public double SupportAreaMm2 { get; set; }
    public BBox3 Bounds { get; set; }
    public double PartLift { get; set; }
    public SlicedModel Toolpaths { get; set; } = null!;
    public IReadOnlyList<LayerSlice> Slices { get; set; } = null!;

    /// <summary>The overhang area that is the ceiling of an enclosed cavity, printed as a bridge
    /// (its area parsed from the notes - the "needs support" figure counts it with the rest). 0 when none.</summary>
    public double EnclosedCeilingMm2 => OverhangText.EnclosedCeilingMm2(Overhangs);
}

/// <summary>Reading the overhang analysis notes (shared by the CLI report and the GUI banner).</summary>
public static class OverhangText
{
    // "closed ceiling at z X (AREA mm2)" (computed) / "enclosed cavity ceiling AREA mm" (from a note).
    private static readonly System.Text.RegularExpressions.Regex Ceiling = new(
        @"(?:closed ceiling at z [-\d.]+ \(|enclosed cavity ceiling )([\d.]+) mm", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static double EnclosedCeilingMm2(OverhangReport? r)
    {
        if (r?.Notes == null) return 0;
        double a = 0;
        foreach (var n in r.Notes)
        {
            var m = Ceiling.Match(n);
            // Invariant culture keeps the dot as the decimal separator whatever the machine locale
            // is.
            if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)) a += v;
        }
        // Several matching notes add up. The total is capped at the needs-support area, so the
        // enclosed part never exceeds the whole.
        return Math.Min(a, r.NeedsSupportMm2);
    }

    /// <summary>One line: what the overhang area is - the bottom ceiling of an enclosed cavity printed as a
    /// bridge (its support could never be removed), and whether any support landed under it.</summary>
    public static string Describe(ObjectReport o)
    {
        var ov = o.Overhangs;
        if (ov is null) return "no overhang analysis";
        double need = ov.NeedsSupportMm2, enc = o.EnclosedCeilingMm2, gen = o.SupportAreaMm2;
        var sb = new System.Text.StringBuilder(FormattableString.Invariant($"needs support {need:0} mm2"));
        // A 0.5 mm2 slack absorbs rounding, so with need 40.3 and enc 40.0 the overhang counts as
        // all enclosed.
        bool allEnclosed = enc > 0 && enc >= need - 0.5;
        if (allEnclosed)
            sb.Append(gen > 0
                ? " - all of it the ceiling of an enclosed cavity"
                : " - all of it the ceiling of an enclosed cavity: printed as a bridge (support could never be removed from a sealed cavity)");
        else if (enc > 0)
            sb.Append(FormattableString.Invariant($" ({enc:0} mm2 of it the ceiling of an enclosed cavity, printed as a bridge)"));
        sb.Append(FormattableString.Invariant($", cured by strategy {ov.CuredByStrategyMm2:0} mm2; support generated {gen:0} mm2"));
        // The trapped-support warning appears only when both an enclosed ceiling and generated
        // support exist.
        if (enc > 0 && gen > 0)
            sb.Append(allEnclosed ? " - WARNING: this support is under the enclosed ceiling and stays trapped inside the part"
                                  : " - WARNING: any support under the enclosed ceiling stays trapped inside the part");
        return sb.ToString();
    }
}

/// <summary>End-to-end file pipeline result.</summary>
public sealed class PipelineResult
{
    public required SliceJobResult Job { get; init; }
    public required IReadOnlyList<ObjectReport> Objects { get; init; }
    public required IReadOnlyList<string> Collisions { get; init; }
    public required IReadOnlyList<StageTiming> Timings { get; init; }
    public required IReadOnlyList<ModuleBinding> Modules { get; init; }
    public required IReadOnlyList<string> Validation { get; init; }
    /// <summary>
    /// Only the first object that has a strength report is surfaced here.
    /// </summary>
    public StrengthReport? Strength => Objects.FirstOrDefault(o => o.Strength != null)?.Strength;
    public object? PlateEstimate { get; init; }
    public WipeTowerInfo? WipeTower { get; init; }        // the precomputed tower of a multi-material plate
    public double TotalSeconds { get; init; }
}
