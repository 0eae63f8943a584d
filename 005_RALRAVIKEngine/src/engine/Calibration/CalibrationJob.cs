using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Calibration;

/// <summary>Describes a calibration sweep as data. Each CalibrationStep maps a Z band of one object to setting
/// overrides.</summary>
public sealed record CalibrationOptions(double? Start = null, double? End = null, double? Step = null, double? BandHeight = null);
public sealed record CalibrationStep(string Label, int ObjectIndex, double ZFrom, double ZTo, IReadOnlyDictionary<string, string> Settings);
public sealed class CalibrationJob
{
    public required CalibrationKind Kind { get; init; }
    public required string Title { get; init; }
    public required string HowToRead { get; init; }
    public List<ModelObject> Objects { get; } = [];
    public List<CalibrationStep> Steps { get; } = [];
    /// <summary>
    /// Ordinal comparer: override keys are case-sensitive.
    /// </summary>
    public Dictionary<string, string> ProcessOverrides { get; } = new(StringComparer.Ordinal); // applied to the whole job
    public double ArrangeGap { get; init; } = 8;
    public List<(double Start, double End, double Speed)> WallSpeeds { get; } = [];

    /// <summary>Apply wall-speed steps by Z band to the already-sliced toolpaths and return a summary
    /// (wallspeeds:Z1-Z2=SPEED,...:count). Input: SlicedModel. Effect: replaces wall paths with copies carrying the
    /// band speed. Invariants: only wall paths; no geometry change.</summary>
    public string ApplyToToolpaths(SlicedModel m)
    {
        // An empty list leaves every path untouched and returns an empty summary; it also
        // guarantees WallSpeeds[^1] below exists.
        if (WallSpeeds.Count == 0) return "";
        var recolored = 0;
        foreach (var l in m.Layers)
        {
            var z = PlateAssembly.LowestZ(l);
            // Bands are half-open [Start, End) with both edges shifted down by 1e-6, so a layer Z
            // that float error places just under a boundary still counts as reaching it. With
            // overlapping bands the first listed wins.
            var band = WallSpeeds.FindIndex(b => z >= b.Start - 1e-6 && z < b.End - 1e-6);
            if (band < 0 && z >= WallSpeeds[^1].End - 1e-6) band = WallSpeeds.Count - 1;  // layers at or above the last
                                                                                           // band's end use the last band
            if (band < 0) continue;
            for (int i = 0; i < l.Paths.Count; i++)
            {
                var p = l.Paths[i];
                if (p.Role is not (PathRole.WallOuter or PathRole.WallInner or PathRole.OverhangWall)) continue;
                // The path is replaced with a copy instead of having its Speed changed in place.
                // Any property added to ExtrusionPath must also be carried over here.
                var copy = new ExtrusionPath
                {
                    Role = p.Role, Closed = p.Closed, Width = p.Width, Height = p.Height, Speed = WallSpeeds[band].Speed,
                    FlowFactor = p.FlowFactor, PointWidths = p.PointWidths, Retract = p.Retract, FanPercent = p.FanPercent,
                    NozzleTempC = p.NozzleTempC, Tool = p.Tool, ObjectIndex = p.ObjectIndex
                };
                // The copy gets its points through AddRange on its own list rather than taking
                // p.Points.
                copy.Points.AddRange(p.Points);
                l.Paths[i] = copy;
                recolored++;
            }
        }
        // ":R" round-trips each double exactly. The trailing count is paths replaced, not layers.
        return $"wallspeeds:{string.Join(",", WallSpeeds.Select(b => $"{b.Start:R}-{b.End:R}={b.Speed:R}"))}:{recolored}";
    }

    /// <summary>Build the actual Scene: the job's objects arranged on the plate, with the process overrides applied
    /// on top of <paramref name="process"/>.</summary>
    public Scene ToScene(ConfigSet printer, ConfigSet filament, ConfigSet process)
    {
        // process is the parent, so keys not overridden still resolve from it.
        var merged = new ConfigSet(process.Name + " + " + Title, process);
        foreach (var (k, v) in ProcessOverrides) merged.Values[k] = v;
        var scene = new Scene { Printer = printer, Filament = filament, Process = merged, Name = Title };
        scene.Objects.AddRange(Objects);
        SceneTools.Arrange(scene, ArrangeGap);
        CalibrationGenerator.Attach(scene, this);
        return scene;
    }
}
