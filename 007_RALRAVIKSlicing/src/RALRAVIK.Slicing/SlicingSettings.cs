/*
 * Builds an immutable settings record from a ConfigSet, reading only the key groups whose flags
 * are set in the SettingsUse mask. Each group is applied as a `with` copy over the property
 * defaults, so any group left unread keeps its defaults. The Plan group validates the layer height
 * and derives the first, minimum and maximum heights from it. The Slice and Regions groups read
 * plain values with fallbacks. The three groups set separate properties, so the order in which
 * they are applied does not change the result.
 */
using RALRAVIK.Contracts;
using K = RALRAVIK.Slicing.SlicingKeys;

namespace RALRAVIK.Slicing;

/// <summary>The typed slicing settings. <see cref="From"/> reads only the groups <paramref name="use"/> names, so a
/// stage records the keys it depends on; the others keep their defaults.</summary>
public sealed record SlicingSettings
{
    // Plan: the layer height ladder.
    public double LayerHeight { get; init; } = 0.2;
    public double FirstLayerHeight { get; init; } = 0.2;
    /// <summary>
    /// When the Plan group is read, the fallback becomes min(layer height, 0.07). A layer height of
    /// 0.05 with no key set therefore gives 0.05, not 0.07.
    /// </summary>
    public double MinLayerHeight { get; init; } = 0.07;
    /// <summary>
    /// When the Plan group is read, the fallback is max(layer height, 0.75 × the first listed
    /// nozzle diameter, or 0.4 when none is listed). With lh 0.2 and a 0.4 nozzle this gives 0.3;
    /// with a 0.6 nozzle it gives 0.45.
    /// </summary>
    public double MaxLayerHeight { get; init; } = 0.3;
    public bool Adaptive { get; init; }
    public double AdaptiveQuality { get; init; } = 0.5;
    public double AdaptiveVariationStep { get; init; }
    /// <summary>
    /// Filled from a flat list read in (Z, H) pairs. The pair count is Length / 2 rounded down, so
    /// a trailing odd value is dropped: [0.2, 0.1, 5, 0.3, 7] gives (0.2, 0.1) and (5, 0.3).
    /// </summary>
    public List<(double Z, double H)> HeightProfile { get; init; } = [];
    public bool PreciseZ { get; init; }

    // Slice: the section cut and the island geometry.
    public double NonplanarTolerance { get; init; } = 0.01;
    public double ClosingRadius { get; init; } = 0.049;
    /// <summary>
    /// Read as text with underscores removed and parsed case-insensitively. An empty or unknown
    /// value falls back to Regular and does not raise an error.
    /// </summary>
    public FillMode Fill { get; init; } = FillMode.Regular;
    public double XySize { get; init; }
    public double XyHole { get; init; }
    public double ElephantFoot { get; init; }
    public int ElephantFootLayers { get; init; } = 1;
    public double Resolution { get; init; } = 0.0125;
    public bool Polyholes { get; init; }
    public double PolyholeThreshold { get; init; } = 0.01;
    public bool PolyholeTwisted { get; init; } = true;
    public bool OverhangPrintable { get; init; }
    public double OverhangPrintableAngle { get; init; } = 55;
    public double OverhangPrintableHoleSize { get; init; }
    public double MmuMaxWidth { get; init; }
    public double MmuOverlap { get; init; }
    public bool Interlocking { get; init; }
    public double InterlockWidth { get; init; } = 0.8;
    public int InterlockDepth { get; init; } = 2;
    public int InterlockLayers { get; init; } = 2;
    public int InterlockAvoid { get; init; } = 2;

    // Regions: classification.
    public int TopSolidLayers { get; init; } = 4;
    public int BottomSolidLayers { get; init; } = 3;
    public double TopSolidMinThickness { get; init; }
    public double BottomSolidMinThickness { get; init; }
    public double OverhangThresholdDeg { get; init; } = 45;
    public double BridgeMinAnchorFraction { get; init; } = 0.1;
    /// <summary>
    /// Only trimmed; no check of the allowed values is made here.
    /// </summary>
    public string ModifierPriority { get; init; } = "last_wins";

    public static SlicingSettings From(ConfigSet c, SettingsUse use)
    {
        // Every group starts from these initialiser values, and the fallbacks written as s.X below
        // still read them because each group sets only its own properties.
        var s = new SlicingSettings();
        if (use.HasFlag(SettingsUse.Plan))
        {
            double lh = Cfg.F(c, K.LayerHeight, s.LayerHeight);
            // Layer height is the only value range-checked here, and it is checked first because
            // the other Plan values are derived from it. Zero or a negative value throws before
            // any other key is read.
            if (lh <= 0) throw new ArgumentException($"{K.LayerHeight} must be above 0 (it is {lh})");
            var prof = Cfg.List(c, K.LayerHeightProfile);
            // FirstLayerHeight goes through Cfg.Percent with lh passed both as the base and as the
            // fallback, so a missing key gives the layer height itself.
            s = s with
            {
                LayerHeight = lh,
                FirstLayerHeight = Cfg.Percent(c, K.FirstLayerHeight, lh, lh),
                MinLayerHeight = Cfg.F(c, K.MinLayerHeight, Math.Min(lh, s.MinLayerHeight)),
                MaxLayerHeight = Cfg.F(c, K.MaxLayerHeight, Math.Max(lh, 0.75 * Cfg.FirstOfList(c, K.NozzleDiameter, 0.4))),
                Adaptive = Cfg.B(c, K.AdaptiveLayerHeight, false),
                AdaptiveQuality = Cfg.F(c, K.AdaptiveQuality, s.AdaptiveQuality),
                AdaptiveVariationStep = Cfg.F(c, K.AdaptiveLayerVariationStep, 0),
                HeightProfile = [.. Enumerable.Range(0, prof.Length / 2).Select(k => (prof[2 * k], prof[2 * k + 1]))],
                PreciseZ = Cfg.B(c, K.PreciseZHeight, false),
            };
        }
        // Read independently of Plan, so a stage that asks only for Slice still gets the default
        // layer heights.
        if (use.HasFlag(SettingsUse.Slice))
            s = s with
            {
                NonplanarTolerance = Cfg.F(c, K.NonplanarTolerance, s.NonplanarTolerance),
                ClosingRadius = Cfg.F(c, K.SliceClosingRadius, s.ClosingRadius),
                Fill = Enum.TryParse<FillMode>(Cfg.Str(c, K.SlicingModeFill, "").Replace("_", ""), true, out var fill) ? fill : FillMode.Regular,
                XySize = Cfg.F(c, K.XySizeCompensation, 0),
                XyHole = Cfg.F(c, K.XyHoleCompensation, 0),
                ElephantFoot = Cfg.F(c, K.ElephantFootCompensation, 0),
                ElephantFootLayers = Cfg.I(c, K.ElephantFootCompensationLayers, s.ElephantFootLayers),
                Resolution = Cfg.F(c, K.Resolution, s.Resolution),
                Polyholes = Cfg.B(c, K.HoleToPolyhole, false),
                PolyholeThreshold = Cfg.F(c, K.HoleToPolyholeThreshold, s.PolyholeThreshold),
                PolyholeTwisted = Cfg.B(c, K.HoleToPolyholeTwisted, s.PolyholeTwisted),
                OverhangPrintable = Cfg.B(c, K.MakeOverhangPrintable, false),
                OverhangPrintableAngle = Cfg.F(c, K.MakeOverhangPrintableAngle, s.OverhangPrintableAngle),
                OverhangPrintableHoleSize = Cfg.F(c, K.MakeOverhangPrintableHoleSize, 0),
                MmuMaxWidth = Cfg.F(c, K.MmuSegmentedRegionMaxWidth, 0),
                MmuOverlap = Cfg.F(c, K.MmuInterfaceOverlap, 0),
                Interlocking = Cfg.B(c, K.InterlockingBeam, false),
                InterlockWidth = Cfg.F(c, K.InterlockingBeamWidth, s.InterlockWidth),
                InterlockDepth = Cfg.I(c, K.InterlockingDepth, s.InterlockDepth),
                InterlockLayers = Cfg.I(c, K.InterlockingBeamLayerCount, s.InterlockLayers),
                InterlockAvoid = Cfg.I(c, K.InterlockingBoundaryAvoidance, s.InterlockAvoid),
            };
        // Solid layer counts and minimum thicknesses are read as separate values; how they are
        // combined happens elsewhere.
        if (use.HasFlag(SettingsUse.Regions))
            s = s with
            {
                TopSolidLayers = Cfg.I(c, K.TopSolidLayers, s.TopSolidLayers),
                BottomSolidLayers = Cfg.I(c, K.BottomSolidLayers, s.BottomSolidLayers),
                TopSolidMinThickness = Cfg.F(c, K.TopSolidMinThickness, 0),
                BottomSolidMinThickness = Cfg.F(c, K.BottomSolidMinThickness, 0),
                OverhangThresholdDeg = Cfg.F(c, K.OverhangThresholdAngle, s.OverhangThresholdDeg),
                BridgeMinAnchorFraction = Cfg.F(c, K.BridgeMinAnchorFraction, s.BridgeMinAnchorFraction),
                ModifierPriority = Cfg.Str(c, K.ModifierPriority, s.ModifierPriority).Trim(),
            };
        return s;
    }
}
