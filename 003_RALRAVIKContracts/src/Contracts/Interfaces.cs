using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace RALRAVIK.Contracts;

// ------------------------------------------------------------------ Esquema / perfils
public interface ISettingsSchema
{
    IReadOnlyList<SettingDef> All { get; }
    /// <summary>
    /// The result is nullable, so callers must handle a key that has no definition.
    /// </summary>
    SettingDef? Find(string key);
    /// <summary>Validació perfil complet (per definició de cada clau + invariants);
    /// els avisos "M204 P&gt;T" porten prefix "[MOTION]"</summary>
    IReadOnlyList<string> Validate(ConfigSet effective);
}

public interface IProfileStore
{
    IReadOnlyList<ConfigSet> Printers { get; }
    IReadOnlyList<ConfigSet> Filaments { get; }
    IReadOnlyList<ConfigSet> Processes { get; }
    ConfigSet Get(SettingScope scope, string name);
    void Save(SettingScope scope, ConfigSet profile);
}

// ------------------------------------------------------------------
public interface IMeshRepair
{
    MeshReport Analyse(TriangleMesh m);
    /// <summary>report.repaired = false → malla original retornada (paràmetre de sortida explícit: mai mutació d'objectes a cap)</summary>
    TriangleMesh Repair(TriangleMesh m, out MeshReport report);
}

/// <summary>
/// The signatures fix the pipeline order. The layer planner's LayerPlan feeds Slice, the slices
/// feed Classify and Generate, and the motion planner's MotionResult is needed by Check, Write and
/// Estimate.
/// </summary>
public interface ILayerPlanner
{
    LayerPlan Plan(TriangleMesh worldMesh, ConfigSet settings, IProgressSink progress);
}

public interface ISlicer
{
    IReadOnlyList<LayerSlice> Slice(ModelObject obj, LayerPlan plan, ConfigSet settings, IProgressSink progress);
}

public interface IRegionClassifier
{
    /// <summary>
    /// This returns nothing, so its result can only reach later stages through the arguments it
    /// receives.
    /// </summary>
    void Classify(IReadOnlyList<LayerSlice> layers, ModelObject obj, ConfigSet settings, IProgressSink progress);
}

// ------------------------------------------------------------------
public interface IKinematics
{
    MachineModel Machine { get; }
    /// <summary>Punt (mm) + normal de la placa → (X, Y, Z, B, C). S'apliquen els offsets geomètrics de l'extrusor.</summary>
    (double X, double Y, double Z, double B, double C) Inverse(Vec3 p, Vec3 n, double cPrev);
    /// <summary>Angles → normal de la placa (imatge directa, sense offsets de l'extrusor: tests de simetria, display).</summary>
    (Vec3 P, Vec3 N) Forward(double x, double y, double z, double b, double c);
    (bool Ok, string? Reason) PoseAllowed(double x, double b);
}

public interface IToolpathGenerator
{
    SlicedModel Generate(IReadOnlyList<LayerSlice> layers, ConfigSet settings, IProgressSink progress);
}

public interface IMotionPlanner
{
    MotionResult Plan(SlicedModel model, ConfigSet settings, IProgressSink progress);
}

public interface ICollisionChecker
{
    IReadOnlyList<string> Check(SlicedModel model, MotionResult motion, ConfigSet settings, IProgressSink progress);
}

public interface IGCodeWriter
{
    void Write(TextWriter output, SlicedModel model, MotionResult motion, ConfigSet settings);
}

// ------------------------------------------------------------------
public interface IAnalysis
{
    /// <summary>
    /// This takes the MotionResult as well as the model, so motion planning must run before
    /// estimating.
    /// </summary>
    PrintEstimate Estimate(SlicedModel model, MotionResult motion, ConfigSet settings);
    /// <summary>Estimació qualitativa de resistència; Advisory = true (mai "certesa de ruptura")</summary>
    StrengthReport Strength(SlicedModel model, TriangleMesh mesh, ConfigSet settings);
    /// <summary>Orientació suggerida del model sobre la placa (rotació); `loadDirection`: direcció de càrrega esperada per a la puntuació de resistència.</summary>
    Transform3 AutoOrient(TriangleMesh mesh, ConfigSet settings, Vec3? loadDirection = null);
}
