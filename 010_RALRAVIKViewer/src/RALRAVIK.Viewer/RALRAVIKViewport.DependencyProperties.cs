/*
 * Declares the viewport's bindable surface as WPF dependency properties, most registered through
 * Reg with a default value and a change callback that receives the viewport and the new value.
 * Each callback pushes the value into a scene part (bed, models, gizmo, preview, view cube) or
 * into one of the viewport's apply or update methods, so a binding change reaches the scene as
 * soon as it is set. Properties registered without a callback, such as the snap steps and brush
 * settings, are only stored, and nothing here reacts when they change. Counts and simulation state
 * are published through private DependencyPropertyKeys, so only code inside the viewport can write
 * them. DragState holds the data kept for the length of one gizmo drag.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Rendering;
using RALRAVIK.Viewer.Scene;

namespace RALRAVIK.Viewer;

/// <summary>The single shared RALRAVIK 3D viewport (bed, models, toolpath preview, gizmo, machine).</summary>
public sealed partial class RALRAVIKViewport : UserControl
{
    // ---------------------------------------------------------------- bindable surface

    #region Dependency properties

    public static readonly DependencyProperty ObjectsProperty = Reg<IEnumerable<ModelObject>>("Objects", null,
        (v, x) => v.OnObjectsChanged(x));

    /// <summary>
    /// Both SlicedModel and MotionResult go through the same PreviewFromBindings call, so a change
    /// to either one refreshes the preview from the current pair of values.
    /// </summary>
    public static readonly DependencyProperty SlicedModelProperty = Reg<SlicedModel>("SlicedModel", null, (v, _) => v.PreviewFromBindings());
    public static readonly DependencyProperty MotionResultProperty = Reg<MotionResult>("MotionResult", null, (v, _) => v.PreviewFromBindings());

    public static readonly DependencyProperty ThemeProperty = Reg(nameof(Theme), ViewerTheme.Light, (v, _) => v.ApplyTheme());

    public static readonly DependencyProperty ShowEnvelopeProperty = Reg(nameof(ShowEnvelope), true, (v, _) => v.ApplyEnvelope());
    /// <summary>
    /// Changing Envelope redraws the envelope and also runs RecheckEnvelope, whereas ShowEnvelope
    /// only redraws it.
    /// </summary>
    public static readonly DependencyProperty EnvelopeProperty = Reg(nameof(Envelope), EnvelopeKind.FiveAxisCylinder, (v, _) => { v.ApplyEnvelope(); v.RecheckEnvelope(); });

    /// <summary>
    /// Hiding the bed collapses its whole root, while ShowGrid passes only the grid flag through to
    /// the bed.
    /// </summary>
    public static readonly DependencyProperty ShowBedProperty = Reg(nameof(ShowBed), true, (v, x) => v.bed.Root.Visibility = x ? Visibility.Visible : Visibility.Collapsed);
    public static readonly DependencyProperty ShowGridProperty = Reg(nameof(ShowGrid), true, (v, x) => v.bed.ShowGrid = x);
    public static readonly DependencyProperty ShowShadowsProperty = Reg(nameof(ShowShadows), false, (v, x) => v.ApplyShadows(x));
    public static readonly DependencyProperty IsOrthographicProperty = Reg(nameof(IsOrthographic), false, (v, x) => v.ApplyProjection(x));
    public static readonly DependencyProperty ShowModelsProperty = Reg(nameof(ShowModels), true, (v, x) => v.models.Root.Visibility = x ? Visibility.Visible : Visibility.Collapsed);
    public static readonly DependencyProperty ShowOverlayProperty = Reg(nameof(ShowOverlay), true, (v, x) => v.models.SetShowOverlay(x));

    /// <summary>
    /// SetMode runs before UpdateGizmoPlacement, so the gizmo is placed for the new mode rather
    /// than the old one.
    /// </summary>
    public static readonly DependencyProperty GizmoModeProperty = Reg(nameof(GizmoMode), GizmoMode.Move,
        (v, x) => { v.gizmo.SetMode(x); v.UpdateGizmoPlacement(); }, true);
    /// <summary>
    /// No callback is registered, so toggling snapping changes nothing visible by itself.
    /// </summary>
    public static readonly DependencyProperty SnapEnabledProperty = Reg(nameof(SnapEnabled), true);
    public static readonly DependencyProperty GizmoSpaceProperty = Reg(nameof(GizmoSpace), GizmoSpace.World,
        (v, _) => v.UpdateGizmoPlacement(), true);
    /// <summary>
    /// The move, rotate and scale snap steps default to 1.0, 15.0 and 0.05. None of them has a
    /// callback, so a new step takes effect only where the value is next read.
    /// </summary>
    public static readonly DependencyProperty MoveSnapProperty = Reg(nameof(MoveSnap), 1.0);
    public static readonly DependencyProperty RotateSnapProperty = Reg(nameof(RotateSnap), 15.0);
    public static readonly DependencyProperty ScaleSnapProperty = Reg(nameof(ScaleSnap), 0.05);
    /// <summary>
    /// Turning the mode off hides the face highlight, but turning it on does not show it. In both
    /// directions, UpdateGizmoSuppression runs afterwards.
    /// </summary>
    public static readonly DependencyProperty LayOnFaceModeProperty = Reg(nameof(LayOnFaceMode), false,
        (v, x) => { if (!x) v.faceHighlight.Visibility = Visibility.Collapsed; v.UpdateGizmoSuppression(); }, true);

    /// <summary>
    /// AntiAliasing and AdaptiveAntiAliasing both lead to ApplyAntiAliasing, so either change
    /// reapplies the combined setting.
    /// </summary>
    public static readonly DependencyProperty AntiAliasingProperty = Reg(nameof(AntiAliasing), 4, (v, _) => v.ApplyAntiAliasing());
    public static readonly DependencyProperty AdaptiveAntiAliasingProperty = Reg(nameof(AdaptiveAntiAliasing), true, (v, _) => v.ApplyAntiAliasing());
    public static readonly DependencyProperty ShowViewCubeProperty = Reg(nameof(ShowViewCube), true, (v, x) => v.viewCube.Visibility = x ? Visibility.Visible : Visibility.Collapsed);
    public static readonly DependencyProperty LayOnFaceAutoApplyProperty = Reg(nameof(LayOnFaceAutoApply), true);
    public static readonly DependencyProperty AutoDropToBedProperty = Reg(nameof(AutoDropToBed), false);
    public static readonly DependencyProperty ColorObjectsByExtruderProperty = Reg(nameof(ColorObjectsByExtruder), false,
        (v, x) => v.models.SetColorByExtruder(x));
    /// <summary>
    /// The key stays private, so outside code can read SelectedObjects but only the viewport can
    /// set it. The default is an empty array rather than null.
    /// </summary>
    private static readonly DependencyPropertyKey SelectedObjectsKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedObjects), typeof(IReadOnlyList<ModelObject>), typeof(RALRAVIKViewport), new PropertyMetadata(System.Array.Empty<ModelObject>()));
    public static readonly DependencyProperty SelectedObjectsProperty = SelectedObjectsKey.DependencyProperty;

    /// <summary>
    /// Changing the cut gap redraws the cut visuals through UpdateCutVisuals with false.
    /// </summary>
    public static readonly DependencyProperty CutGapProperty = Reg(nameof(CutGap), 4.0, (v, _) => v.UpdateCutVisuals(false));

    public static readonly DependencyProperty PaintToolProperty = Reg(nameof(PaintTool), PaintTool.None,
        (v, _) => v.OnPaintToolChanged(), true);
    /// <summary>
    /// Switching channel reloads the paint shown, while PaintValue and the brush settings below
    /// have no callback.
    /// </summary>
    public static readonly DependencyProperty PaintChannelProperty = Reg(nameof(PaintChannel), PaintChannel.Support,
        (v, _) => v.ReloadPaint(), true);
    public static readonly DependencyProperty PaintValueProperty = Reg(nameof(PaintValue), 1, null, true);
    public static readonly DependencyProperty BrushShapeProperty = Reg(nameof(BrushShape), BrushShape.Circle, null, true);
    public static readonly DependencyProperty BrushRadiusProperty = Reg(nameof(BrushRadius), 3.0, null, true);
    public static readonly DependencyProperty SmartFillAngleProperty = Reg(nameof(SmartFillAngle), 30.0, null, true);
    public static readonly DependencyProperty ActivePlateProperty = Reg(nameof(ActivePlate), 0,
        (v, x) => v.OnActivePlate(x), true);

    /// <summary>
    /// The preview takes the new colour mode first, and the legend is rebuilt after it, so the
    /// legend lists that mode's colours.
    /// </summary>
    public static readonly DependencyProperty ColorModeProperty = Reg(nameof(ColorMode), PreviewColorMode.FeatureRole,
        (v, x) => { v.preview.SetColorMode(x, true); v.RebuildLegend(); }, true);
    /// <summary>
    /// UpdateStats runs after the style is set, so the stats reflect the new render style.
    /// </summary>
    public static readonly DependencyProperty RenderStyleProperty = Reg(nameof(RenderStyle), PreviewRenderStyle.Lines,
        (v, x) => { v.preview.Style = x; v.UpdateStats(); }, true);

    /// <summary>
    /// LayerLow and MoveLimit call ApplyRange with false, while LayerHigh calls it with true, so
    /// the range code can tell which end moved. MoveLimit defaults to -1 and the layer bounds
    /// default to 0.
    /// </summary>
    public static readonly DependencyProperty LayerLowProperty = Reg(nameof(LayerLow), 0,
        (v, _) => v.ApplyRange(false), true);
    public static readonly DependencyProperty LayerHighProperty = Reg(nameof(LayerHigh), 0,
        (v, _) => v.ApplyRange(true), true);
    public static readonly DependencyProperty MoveLimitProperty = Reg(nameof(MoveLimit), -1,
        (v, _) => v.ApplyRange(false), true);
    /// <summary>
    /// Unlike retractions and wipes, toggling travel moves also rebuilds the legend.
    /// </summary>
    public static readonly DependencyProperty ShowTravelProperty = Reg(nameof(ShowTravel), false,
        (v, x) => { v.preview.ShowTravel = x; v.RebuildLegend(); });
    public static readonly DependencyProperty ShowRetractionsProperty = Reg(nameof(ShowRetractions), false, (v, x) => v.preview.ShowRetractions = x);
    public static readonly DependencyProperty ShowWipesProperty = Reg(nameof(ShowWipes), true, (v, x) => v.preview.ShowWipe = x);
    public static readonly DependencyProperty ShowToolMarkerProperty = Reg(nameof(ShowToolMarker), true, (v, x) => v.preview.ShowToolMarker = x);
    public static readonly DependencyProperty ShowPreviewProperty = Reg(nameof(ShowPreview), true, (v, x) => v.preview.Root.Visibility = x ? Visibility.Visible : Visibility.Collapsed);
    /// <summary>
    /// The legend, sliders, stats and simulation controls all route through
    /// UpdateOverlayVisibility. ShowStats additionally runs UpdateStats, so the stats are refreshed
    /// when they are turned on.
    /// </summary>
    public static readonly DependencyProperty ShowLegendProperty = Reg(nameof(ShowLegend), true, (v, _) => v.UpdateOverlayVisibility());
    public static readonly DependencyProperty ShowSlidersProperty = Reg(nameof(ShowSliders), true, (v, _) => v.UpdateOverlayVisibility());
    public static readonly DependencyProperty ShowStatsProperty = Reg(nameof(ShowStats), false, (v, _) => { v.UpdateOverlayVisibility(); v.UpdateStats(); });
    /// <summary>
    /// The thickness is stored as a double, which is the default's type, and is narrowed to float
    /// for the preview.
    /// </summary>
    public static readonly DependencyProperty LineThicknessProperty = Reg(nameof(LineThickness), 1.5,
        (v, x) => v.preview.LineThickness = (float)x);
    /// <summary>
    /// The steps run in a set order. The preview gets the colours, then the current ColorMode is
    /// applied again so its colours are recomputed, then the legend and markers are refreshed, and
    /// finally the model overlay receives the same list.
    /// </summary>
    public static readonly DependencyProperty ExtruderColorsProperty = Reg<IReadOnlyList<Color>>(nameof(ExtruderColors), Palette.DefaultExtruders,
        (v, x) => { v.preview.ExtruderColors = x; v.preview.SetColorMode(v.ColorMode, true); v.RebuildLegend(); v.RefreshMarkers(); v.models.SetExtruderColors(x); });
    /// <summary>
    /// After the budget is set, Style is assigned again from the current RenderStyle, so the style
    /// is applied once more with the new budget already in place.
    /// </summary>
    public static readonly DependencyProperty TubeBudgetProperty = Reg(nameof(TubeBudget), 1_000_000,
        (v, x) => { v.preview.TubeBudget = x; v.preview.Style = v.RenderStyle; });

    /// <summary>
    /// Layer and move counts can only be set through these private keys, and both default to 0.
    /// </summary>
    private static readonly DependencyPropertyKey LayerCountKey = DependencyProperty.RegisterReadOnly(nameof(LayerCount), typeof(int), typeof(RALRAVIKViewport), new PropertyMetadata(0));
    private static readonly DependencyPropertyKey MoveCountKey = DependencyProperty.RegisterReadOnly(nameof(MoveCount), typeof(int), typeof(RALRAVIKViewport), new PropertyMetadata(0));
    public static readonly DependencyProperty LayerCountProperty = LayerCountKey.DependencyProperty;
    public static readonly DependencyProperty MoveCountProperty = MoveCountKey.DependencyProperty;

    public static readonly DependencyProperty MachineVisibleProperty = Reg(nameof(MachineVisible), false,
        (v, _) => v.ApplyMachineVisibility(), true);
    /// <summary>
    /// While settingTime is raised, a change to SimulationTime does not seek, so the viewport can
    /// write the time without triggering a second seek.
    /// </summary>
    public static readonly DependencyProperty SimulationTimeProperty = Reg(nameof(SimulationTime), 0.0,
        (v, x) => { if (!v.settingTime) v.SeekSimulation(x); }, true);
    public static readonly DependencyProperty SimulationSpeedProperty = Reg(nameof(SimulationSpeed), 1.0, (v, x) => v.SyncSpeedCombo(x), true);
    /// <summary>
    /// Setting this to true starts the clock, and setting it to false stops the clock.
    /// </summary>
    public static readonly DependencyProperty IsSimulationPlayingProperty = Reg(nameof(IsSimulationPlaying), false,
        (v, x) => { if (x) v.StartClock(); else v.StopClock(); }, true);
    public static readonly DependencyProperty SimulationLoopProperty = Reg(nameof(SimulationLoop), false);
    public static readonly DependencyProperty ShowSimulationControlsProperty = Reg(nameof(ShowSimulationControls), true, (v, _) => v.UpdateOverlayVisibility());
    /// <summary>
    /// Both this flag and MachineVisible lead to ApplyMachineVisibility, so the two are applied
    /// together.
    /// </summary>
    public static readonly DependencyProperty ShowPreviewDuringSimulationProperty = Reg(nameof(ShowPreviewDuringSimulation), false, (v, _) => v.ApplyMachineVisibility());

    private static readonly DependencyPropertyKey SimulationDurationKey = DependencyProperty.RegisterReadOnly(nameof(SimulationDuration), typeof(double), typeof(RALRAVIKViewport), new PropertyMetadata(0.0));
    /// <summary>
    /// The pose index defaults to -1 and the duration defaults to 0.0. Like IsAtCollision, both can
    /// be set only through their private keys.
    /// </summary>
    private static readonly DependencyPropertyKey SimulationPoseIndexKey = DependencyProperty.RegisterReadOnly(nameof(SimulationPoseIndex), typeof(int), typeof(RALRAVIKViewport), new PropertyMetadata(-1));
    private static readonly DependencyPropertyKey IsAtCollisionKey = DependencyProperty.RegisterReadOnly(nameof(IsAtCollision), typeof(bool), typeof(RALRAVIKViewport), new PropertyMetadata(false));
    public static readonly DependencyProperty SimulationDurationProperty = SimulationDurationKey.DependencyProperty;
    public static readonly DependencyProperty SimulationPoseIndexProperty = SimulationPoseIndexKey.DependencyProperty;
    public static readonly DependencyProperty IsAtCollisionProperty = IsAtCollisionKey.DependencyProperty;

    #endregion

    // ---------------------------------------------------------------- internals

    private sealed class DragState
    {
        /// <summary>
        /// Handle, Center and Objects are required members, so an object initializer must set all
        /// three when a drag begins.
        /// </summary>
        public required GizmoHandle Handle;
        public required Vec3 Center;
        /// <summary>
        /// Each selected object is paired with the transform it had when the drag started.
        /// </summary>
        public required List<(ModelObject o, Transform3 start)> Objects;
        public double StartParam;
        public Vec3 StartRef;
        public System.Windows.Point StartMouse, CenterScreen;
        public Vec3 StartPlanePoint;
        public bool Local;
        /// <summary>
        /// LastDelta starts as Identity, so it holds a valid transform before any movement is
        /// applied.
        /// </summary>
        public Transform3 LastDelta = Transform3.Identity;
        /// <summary>
        /// Axes defaults to Gizmo.Axes.
        /// </summary>
        public Vec3[] Axes = Gizmo.Axes;
    }
}
