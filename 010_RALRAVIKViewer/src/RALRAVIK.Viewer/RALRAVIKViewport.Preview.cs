using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Rendering;
using SDX = SharpDX;

namespace RALRAVIK.Viewer;

/// <summary>G-code preview: loading a toolpath from sliced layers or machine motion, layer / move range
/// filtering, display toggles and build statistics.</summary>
public sealed partial class RALRAVIKViewport
{
    // ---- UI-bindable properties (user changes go through SetCurrentValue so bindings stay intact) ----

    public PreviewColorMode ColorMode { get => (PreviewColorMode)GetValue(ColorModeProperty); set => SetValue(ColorModeProperty, value); }
    public PreviewRenderStyle RenderStyle { get => (PreviewRenderStyle)GetValue(RenderStyleProperty); set => SetValue(RenderStyleProperty, value); }
    public int LayerLow { get => (int)GetValue(LayerLowProperty); set => SetValue(LayerLowProperty, value); }
    public int LayerHigh { get => (int)GetValue(LayerHighProperty); set => SetValue(LayerHighProperty, value); }
    public int MoveLimit { get => (int)GetValue(MoveLimitProperty); set => SetValue(MoveLimitProperty, value); }
    public bool ShowTravel { get => (bool)GetValue(ShowTravelProperty); set => SetValue(ShowTravelProperty, value); }
    public bool ShowRetractions { get => (bool)GetValue(ShowRetractionsProperty); set => SetValue(ShowRetractionsProperty, value); }
    public bool ShowWipes { get => (bool)GetValue(ShowWipesProperty); set => SetValue(ShowWipesProperty, value); }
    public bool ShowToolMarker { get => (bool)GetValue(ShowToolMarkerProperty); set => SetValue(ShowToolMarkerProperty, value); }

    /// <summary>Toggles the currently-displayed G-code preview without discarding or re-parsing it.</summary>
    public bool ShowPreview { get => (bool)GetValue(ShowPreviewProperty); set => SetValue(ShowPreviewProperty, value); }
    public bool ShowLegend { get => (bool)GetValue(ShowLegendProperty); set => SetValue(ShowLegendProperty, value); }
    public bool ShowSliders { get => (bool)GetValue(ShowSlidersProperty); set => SetValue(ShowSlidersProperty, value); }
    public bool ShowStats { get => (bool)GetValue(ShowStatsProperty); set => SetValue(ShowStatsProperty, value); }
    public double LineThickness { get => (double)GetValue(LineThicknessProperty); set => SetValue(LineThicknessProperty, value); }
    public int TubeBudget { get => (int)GetValue(TubeBudgetProperty); set => SetValue(TubeBudgetProperty, value); }
    public int LayerCount => (int)GetValue(LayerCountProperty);
    public IReadOnlyList<Color> ExtruderColors { get => (IReadOnlyList<Color>)GetValue(ExtruderColorsProperty); set => SetValue(ExtruderColorsProperty, value); }
    public int MoveCount => (int)GetValue(MoveCountProperty);        // moves in the top shown layer (LayerHigh)
    public int RetractionMarkerCount => preview.Data?.RetractCount ?? 0;
    public IReadOnlyList<LegendEntry> Legend => preview.Legend;

    /// <summary>Label text of a preview layer, empty = unknown.</summary>
    public string LayerLabel(int layer)
    {
        var d = preview.Data;
        return d == null || layer < 0 || layer >= d.LayerLabel.Length ? "" : d.LayerLabel[layer];
    }

    public PreviewStats GetPreviewStats()
    {
        var d = preview.Data;
        return new PreviewStats(
            d?.LayerCount ?? 0, d?.SegmentCount ?? 0, d?.VertexCount ?? 0, d?.TravelCount ?? 0,
            preview.ChunkCount, preview.VisibleSegments, preview.TubeSegmentsBuilt,
            lastBuildMs, lastUploadMs, preview.LastIndexUpdateMs, preview.LastColorUpdateMs);
    }

    /// <summary>Loads the preview from a parsed G-code model and its motion. Synchronous flatten; the
    /// file-load path uses <see cref="SetPreviewAsync"/> so big prints never freeze the window.</summary>
    public void SetPreview(SlicedModel model, MotionResult motion) => SetPreview(model, motion, null);

    /// <summary>Sync variant that also carries per-layer move-count boundaries for the motion-based
    /// preview. <see cref="SetPreviewAsync"/> takes the same array.</summary>
    public void SetPreview(SlicedModel model, MotionResult motion, IReadOnlyList<int>? motionLayerStarts)
    {
        // Bumping the version here also makes any async load still in flight discard its result.
        int ver = ++previewVersion;
        var sw = Stopwatch.StartNew();
        // The sync overload has no layer-starts parameter. The array is passed through this field,
        // and Flatten takes it once and clears it.
        motionLayerStartsForFlatten = motionLayerStarts;
        var data = Flatten(model, motion);
        var prep = data != null ? ToolpathRenderer.Prepare(data) : null;   // pure CPU -- shared with the async path
        lastBuildMs = sw.Elapsed.TotalMilliseconds;
        InstallPreview(prep, motion, ver);
    }

    public async Task SetPreviewAsync(SlicedModel model, MotionResult motion,
        IReadOnlyList<int>? motionLayerStarts = null)
    {
        int ver = ++previewVersion;   // cancellation token: stale completions bail out
        var sw = Stopwatch.StartNew();
        // Kinematics is read here on the calling thread, and the captured value is handed to the
        // background Flatten.
        var kin = Kinematics;
        var prep = await Task.Run(() =>   // pure CPU work off the UI thread
        {
            var data = Flatten(model, motion, kin, motionLayerStarts);
            return data != null ? ToolpathRenderer.Prepare(data) : null;
        });
        lastBuildMs = sw.Elapsed.TotalMilliseconds;
        if (ver != previewVersion) return;   // superseded
        InstallPreview(prep, motion, ver);
    }

    /// <summary>Sliced layers take precedence; without them the toolpath is rebuilt from the machine
    /// poses of the motion result.</summary>
    private ToolpathData? Flatten(SlicedModel? model, MotionResult? motion, IKinematics? kin = null,
        IReadOnlyList<int>? layerStarts = null)
    {
        // An explicit argument wins. The field is always cleared so that a leftover array is not
        // applied to a later load.
        layerStarts ??= motionLayerStartsForFlatten; motionLayerStartsForFlatten = null;
        if (model != null && model.Layers.Count > 0)
            return ToolpathData.FromSliced(model, 1.0);
        // At least two poses are needed to form one segment.
        if (motion != null && motion.Poses.Count > 1)
            return ToolpathData.FromPoses(motion.Poses,
                kin ?? Kinematics,
                1.75, // filament 1.75 mm diameter
                0.45, 0.25, 0.02, layerStarts);
        return null;
    }

    private void InstallPreview(ToolpathRenderer.Prepared? prep, MotionResult? motion, int ver)
    {
        var sw = Stopwatch.StartNew();
        preview.Clear();
        preview.SetColorMode(ColorMode, apply: false);  // no full-buffer update per set — Attach writes once
        preview.Style = RenderStyle;
        if (prep != null) preview.Attach(prep);
        int layers = preview.Data?.LayerCount ?? 0;
        SetValue(LayerCountKey, layers);
        // ApplyRange returns at once while this flag is set. The three resets below therefore
        // trigger no partial recomputes, and the single ApplyRange call further down does the
        // work.
        suppressRange = true;
        SetCurrentValue(LayerLowProperty, 0);
        // With no layers this yields 0 rather than -1.
        SetCurrentValue(LayerHighProperty, Math.Max(0, layers - 1));
        // -1 means no move limit: the whole top layer is shown.
        SetCurrentValue(MoveLimitProperty, -1);
        suppressRange = false;
        layerSlider.Minimum = 0;
        layerSlider.Maximum = Math.Max(0, layers - 1);
        // Layer events for the layer readout.
        layerEvents.Clear();
        if (preview.Data != null) layerEvents.AddRange(preview.Data.Events);
        // Re-register the events BEFORE ApplyRange so its first pass sees the new ones.
        ApplyLayerEvents(raise: false);
        ApplyRange(true);     // the preview always loads at the full range
        lastUploadMs = sw.Elapsed.TotalMilliseconds;
        ApplyAntiAliasing();
        RebuildLegend();
        UpdateOverlayVisibility();

        // A real machine trajectory was computed — simulate it, the tool animates along.
        if (motion is { Poses.Count: > 1 }) LoadSimulation(motion);
    }

    // ---- range / filter ----

    private void ApplyRange(bool topLayerChanged)
    {
        if (suppressRange) return;
        var d = preview.Data;
        if (d == null || d.LayerCount == 0) { SetValue(MoveCountKey, 0); return; }
        int lo = Math.Clamp(LayerLow, 0, d.LayerCount - 1);
        // The high layer is clamped to at least the low one, so an inverted range collapses to a
        // single layer. For example, low 5 and high 3 gives 5..5.
        int hi = Math.Clamp(LayerHigh, lo, d.LayerCount - 1);
        // LayerSegStart is a prefix table with LayerCount + 1 entries, so this is the segment
        // count of the top layer. For starts [0, 120, 300] and hi = 1, tot is 180.
        int tot = d.LayerSegStart[hi + 1] - d.LayerSegStart[hi];
        SetValue(MoveCountKey, tot);
        // A new top layer makes any move limit for the old one meaningless, so it reverts to the
        // full layer.
        if (topLayerChanged && MoveLimit != -1)
        {
            suppressRange = true;
            SetCurrentValue(MoveLimitProperty, -1);
            suppressRange = false;
        }
        // A limit above the layer size is capped. For example, limit 500 with tot 180 shows 180
        // moves.
        int limit = MoveLimit < 0 ? tot : Math.Min(MoveLimit, tot);
        // Index-buffer only — no vertex-buffer write, no tube/color work; push to the 3D view live
        // (the progress slider crawl and a manual range drag both come through here).
        preview.SetRange(d.LayerSegStart[lo], d.LayerSegStart[hi] + limit);

        // Marks the following slider writes as coming from code rather than from the user.
        syncingSliders = true;
        layerSlider.LowerValue = lo;
        layerSlider.UpperValue = hi;
        // The minimum of 1 keeps the slider a non-empty range when the top layer has no moves.
        moveSlider.Maximum = Math.Max(1, tot);
        moveSlider.Value = limit;
        syncingSliders = false;
        moveLabel.Text = tot > 0 ? $"move {limit} / {tot}" : "";
        UpdateStats();
    }

    /// <summary>Programmatic range set (automation / RangeSlider binder): both dependency properties
    /// and the slider handles move together, and the preview updates live. MoveLimit resets to the
    /// full layer (matching slider-drag semantics).</summary>
    public void SetLayerRange(int low, int high)
    {
        suppressRange = true;           // one recompute at the end, not two mid-flight
        SetCurrentValue(LayerLowProperty, low);
        SetCurrentValue(LayerHighProperty, high);
        suppressRange = false;
        ApplyRange(true);
    }

    public void SetMoveLimit(int moves)
    {
        MoveLimit = moves;
    }

    public void SetColorMode(PreviewColorMode mode) => ColorMode = mode;

    /// <summary>
    /// Travel visibility is answered from ShowTravel rather than by the renderer.
    /// </summary>
    public bool IsRoleVisible(PathRole role) => role == PathRole.Travel ? ShowTravel : preview.IsRoleVisible(role);
}
