using System;
using System.Collections.Generic;
using RALRAVIK.Contracts;

namespace RALRAVIK.Contracts;
/// A support-structure strategy. AnalyseOverhangs reports the overhangs of a mesh,
/// Generate adds support paths to the given layers, and Adhesion / AdhesionLayers
/// produce the bed adhesion toolpaths.
public interface ISupportGenerator
{
    OverhangReport AnalyseOverhangs(TriangleMesh worldMesh, LayerPlan plan, ConfigSet settings);
    void Generate(IReadOnlyList<LayerSlice> layers, TriangleMesh worldMesh, ConfigSet settings, IProgressSink progress);
    IReadOnlyList<ExtrusionPath> Adhesion(IReadOnlyList<LayerSlice> layers, ConfigSet settings);

    // obj carries per-object overrides; the default implementations ignore it.
    OverhangReport AnalyseOverhangs(TriangleMesh worldMesh, LayerPlan plan, ConfigSet settings, ModelObject obj)
        => AnalyseOverhangs(worldMesh, plan, settings);
    /// <summary>
    /// A strategy needing per-object overrides must override this overload, because calls to the
    /// four-argument form never reach it.
    /// </summary>
    void Generate(IReadOnlyList<LayerSlice> layers, TriangleMesh worldMesh, ConfigSet settings,
                  IProgressSink progress, ModelObject obj)
        => Generate(layers, worldMesh, settings, progress);
    /// <summary>
    /// The default returns an empty list, so a strategy that only implements Adhesion produces no
    /// per-layer adhesion here.
    /// </summary>
    IReadOnlyList<LayerToolpaths> AdhesionLayers(IReadOnlyList<LayerSlice> layers, ConfigSet settings)
        => Array.Empty<LayerToolpaths>();
}
