using System.Collections.Generic;

namespace RALRAVIK.Contracts;

/// <summary>Rutes d'extrusió geomètriques d'una capa (independents del temps → invariants de reestimació).</summary>
public sealed class LayerToolpaths
{
    /// <summary>
    /// Surface is required and init-only: every layer gets its surface at construction, and it
    /// cannot be replaced afterwards.
    /// </summary>
    public required ILayerSurface Surface { get; init; }
    public List<ExtrusionPath> Paths { get; } = new();
    /// <summary>
    /// These are layer-level settings; each ExtrusionPath also has its own nullable FanPercent and
    /// NozzleTempC.
    /// </summary>
    public double? FanPercent { get; set; }
    public double? NozzleTempC { get; set; }
    /// <summary>
    /// Events marcats entre la capa anterior i la present. S'emeten abans de pintar la capa actual.
    /// </summary>
    public List<LayerEvent> EventsBefore { get; } = new();
}

/// <summary>Model en trossos: plan de capes + rutes per capa.</summary>
public sealed class SlicedModel
{
    public LayerPlan? Plan { get; set; }
    public List<LayerToolpaths> Layers { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Miniatures per a la capçalera G-code (v2.8): (ample, alçada, PNG).</summary>
    public List<(int W, int H, byte[] Png)> Thumbnails { get; } = new();
    /// <summary>Noms dels objectes del projecte per a l'etiquetatge per objecte (v2.8).</summary>
    public List<string> ObjectNames { get; } = new();
}
