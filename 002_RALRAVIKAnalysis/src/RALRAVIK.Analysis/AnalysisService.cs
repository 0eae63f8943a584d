using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>The <see cref="IAnalysis"/> surface: print estimation for single objects, plates and projects,
/// strength analysis, auto-orientation, overhang heatmaps, sequential planning and thin-feature detection.</summary>
public sealed class AnalysisService : IAnalysis
{
    /// <summary>The single-object estimate the contract speaks. Identical to the estimate inside
    /// <see cref="EstimateDetailed"/>, with no tool filaments (one extruder).</summary>
    public PrintEstimate Estimate(SlicedModel model, MotionResult motion, ConfigSet settings) =>
        EstimateDetailed(model, motion, settings).Estimate;

    /// <summary>The full estimate with the report behind it. Pass the per-tool filaments for a multi-tool
    /// pass; default is the single filament.</summary>
    public EstimateReport EstimateDetailed(SlicedModel model, MotionResult motion, ConfigSet settings,
        IReadOnlyList<ConfigSet>? toolFilaments = null) => Estimator.Run(model, motion, settings, toolFilaments);

    /// <summary>Estimate one plate, and say what it is: the plate's name with its full per-plate report.
    /// Pass the plate's already-produced motion when there is one.</summary>
    public PlateEstimate EstimatePlate(Scene plate, SlicedModel model, MotionResult? motion = null)
        => new(plate.Name, Estimator.Run(model, motion, plate.Effective(), ToolFilaments(plate)));

    /// <summary>Roll plate estimates up into the project's job summary.</summary>
    public ProjectEstimate EstimateProject(IEnumerable<PlateEstimate> plates) => Estimator.Project(plates);

    /// <summary>The plate's tool filaments for estimation: the per-tool list when there is one, else the
    /// single plate filament.</summary>
    public static IReadOnlyList<ConfigSet> ToolFilaments(Scene plate) =>
        plate.ExtruderFilaments.Count > 0 ? plate.ExtruderFilaments : [plate.Filament];

    /// <summary>Load analysis, summarized. The full <see cref="StrengthDetails"/> is available from
    /// <see cref="StrengthDetailed"/>.</summary>
    public StrengthReport Strength(SlicedModel model, TriangleMesh mesh, ConfigSet settings) =>
        StrengthAnalyzer.ToReport(StrengthDetailed(model, mesh, settings));

    /// <summary>
    /// The full strength analysis behind Strength, which summarizes it and never passes tool
    /// filaments. Pass the per-tool filaments for a multi-tool pass; a null list goes to
    /// StrengthAnalyzer.Analyse unchanged.
    /// </summary>
    public StrengthDetails StrengthDetailed(SlicedModel model, TriangleMesh mesh, ConfigSet settings,
        IReadOnlyList<ConfigSet>? toolFilaments = null) => StrengthAnalyzer.Analyse(model, mesh, settings, toolFilaments);

    /// <summary>Pick the best orientation and return the rotation for it.</summary>
    public Transform3 AutoOrient(TriangleMesh mesh, ConfigSet settings, Vec3? loadDirection = null)
        => AutoOrientDetailed(mesh, settings, loadDirection).Transform;

    /// <summary>The orientation search with its report: the winner, its score, the as-loaded score, the ranked
    /// candidates and any notes in <see cref="OrientResult.Notes"/>.</summary>
    public OrientResult AutoOrientDetailed(TriangleMesh mesh, ConfigSet settings, Vec3? loadDirection = null)
        => AutoOrienter.Run(mesh, settings, loadDirection);

    /// <summary>The per-facet overhang heatmap. Pass the plate's layer plan to reuse it.</summary>
    public OverhangHeatmap OverhangHeatmap(TriangleMesh mesh, ConfigSet settings, LayerPlan? plan = null)
        => Overhangs.Heatmap(mesh, settings, plan);

    /// <summary>The sequential plan for a plate, see <see cref="SequentialPrinting"/>.</summary>
    public SequentialPlan SequentialPlan(Scene plate) => SequentialPrinting.Plan(plate);

    /// <summary>The lower-level sequential engine over objects and a settings sheet, with no machine envelope.</summary>
    public SequentialPlan SequentialPlan(IReadOnlyList<SequentialObject> objects, ConfigSet settings)
        => SequentialPrinting.Plan(objects, settings, envelope: null);

    /// <summary>Detect walls at the printer's resolution limit. Pure analysis.</summary>
    public ThinFeatureReport ThinFeatures(TriangleMesh mesh, ConfigSet settings) =>
        RALRAVIK.Analysis.ThinFeatures.Detect(mesh, settings);
}
