/*
 * A WPF control built on a Helix SharpDX Viewport3DX. The constructor places part-space content
 * (bed, models, toolpath preview, overlays and gizmo) under one group, partFrame, so that group's
 * transform moves them together; a separate machine group sits beside it, and WPF overlays are
 * layered over the 3D view in a Grid. Dependency properties are registered through Reg and wrapped
 * as plain properties. Selection lives in a list that is mirrored into the read-only
 * SelectedObjects value and into model highlighting on every change. Picking maps hit-test results
 * back to object, volume and triangle. Placement edits go through SetObjectTransform, which raises
 * ObjectTransformed only for final edits. The camera members frame bounds and switch between
 * perspective and orthographic while keeping the view.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Engine;
using RALRAVIK.Viewer.Controls;
using RALRAVIK.Viewer.Internal;
using RALRAVIK.Viewer.Kinematics;
using RALRAVIK.Viewer.Machine;
using RALRAVIK.Viewer.Rendering;
using RALRAVIK.Viewer.Scene;
using HitTestResult = HelixToolkit.SharpDX.Core.HitTestResult;
using M3D = System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace RALRAVIK.Viewer;

/// <summary>The viewport's parts, its construction, the bindable wrappers and the scene, selection, placement and
/// camera members the other partial files call.</summary>
public sealed partial class RALRAVIKViewport
{
    // ---------------------------------------------------------------- 3D scene
    readonly Viewport3DX vp;
    /// <summary>
    /// Holds one visual per scene object; most selection, picking and bounds code looks objects up
    /// here by Id and skips those without a visual.
    /// </summary>
    readonly ModelLayer models = new();
    /// <summary>
    /// Two toolpath renderers: preview is placed under partFrame in the constructor, while bead is
    /// only configured there.
    /// </summary>
    readonly ToolpathRenderer preview = new(), bead = new();
    readonly BedScene bed;
    readonly Gizmo gizmo = new();
    MachineRig? rig;
    readonly MachineViewCube viewCube = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8) };
    /// <summary>
    /// partFrame carries all part-space content, and its transform maps part coordinates to world
    /// (see WorldOfPart). machineRoot starts collapsed and is a sibling of partFrame, not its
    /// child.
    /// </summary>
    readonly GroupModel3D partFrame = new(), machineRoot = new() { Visibility = Visibility.Collapsed }, cutRoot = new();
    /// <summary>
    /// Not hit-testable, so picks pass through the highlight to the mesh underneath. Culling is
    /// off, so it shows from both sides.
    /// </summary>
    readonly MeshGeometryModel3D faceHighlight = new()
    {
        Material = new PhongMaterial { DiffuseColor = new SharpDX.Color4(0.3f, 0.65f, 1f, 0.55f), EmissiveColor = new SharpDX.Color4(0.1f, 0.25f, 0.45f, 1f) },
        IsTransparent = true, IsHitTestVisible = false, CullMode = SharpDX.Direct3D11.CullMode.None, Visibility = Visibility.Collapsed,
    };
    MeshGeometryModel3D? brushCursor, cutPlane, cutAbove, cutBelow;
    readonly List<MeshGeometryModel3D> cutHandles = new();
    readonly LineGeometryModel3D plateOutlines = new() { Color = Color.FromRgb(0x59, 0x6B, 0x80), Thickness = 1.5, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    /// <summary>
    /// A single segment, indices 0 and 1, over a position list that starts empty.
    /// </summary>
    readonly LineGeometryModel3D beadHead = new()
    {
        Geometry = new LineGeometry3D { Positions = new Vector3Collection(), Indices = new IntCollection { 0, 1 } },
        Color = Color.FromRgb(0xFF, 0x64, 0x10), Thickness = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
    };
    readonly BillboardTextModel3D plateLabels = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    readonly PointGeometryModel3D collisionMarkers = new() { Color = Colors.Red, Size = new Size(8, 8), IsHitTestVisible = false, Visibility = Visibility.Collapsed };

    // ---------------------------------------------------------------- WPF chrome
    readonly Grid layout = new();
    readonly StackPanel plateBar = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6), Visibility = Visibility.Collapsed };
    readonly StackPanel legendStack = new();
    readonly Border legendBox = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 44, 8, 8), Padding = new Thickness(8), CornerRadius = new CornerRadius(4) };
    readonly Border moveBar = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Width = 460, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(4) };
    readonly Border simBar = new() { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(60, 0, 60, 48), Padding = new Thickness(6), CornerRadius = new CornerRadius(4) };
    readonly LayerRangeSlider layerSlider = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 130, 8, 60) };
    readonly Slider moveSlider = new() { Minimum = 0, Maximum = 1, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
    readonly Slider simScrub = new() { Minimum = 0, Maximum = 1, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock moveLabel = new() { Margin = new Thickness(8, 0, 0, 0), MinWidth = 110, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock statsText = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8), FontFamily = new FontFamily("Consolas"), FontSize = 11 };
    readonly TextBlock simLabel = new() { FontFamily = new FontFamily("Consolas"), FontSize = 11 };
    readonly ComboBox simSpeed = new() { Width = 70 };
    readonly ToggleButton simPlay = new() { Content = "▶", Width = 28 };
    readonly Button simStop = new() { Content = "■", Width = 28, Margin = new Thickness(4, 0, 4, 0) };
    readonly LayerHeightPanel heightPanel = new() { HorizontalAlignment = HorizontalAlignment.Left, Width = 160, Margin = new Thickness(8, 44, 8, 60), Visibility = Visibility.Collapsed };
    Brush panelBg = Brushes.White, panelFg = Brushes.Black;

    // ---------------------------------------------------------------- state
    Project? project;
    readonly Dictionary<int, BitmapSource> plateThumbs = new();
    List<ModelObject> sceneObjects = new();
    readonly List<ModelObject> selection = new();
    ModelObject? towerObj, cutObject, heightObject, hovered;
    WipeTowerInfo? tower;
    readonly List<(int Layer, LayerEvent Ev)> layerEvents = new();
    /// <summary>
    /// The cut normal starts along +Z, a horizontal cut plane.
    /// </summary>
    Vec3 cutPoint, cutNormal = Vec3.UnitZ, lastPlaneDelta;
    Core.MeshCut.CutResult? cutResult;
    /// <summary>
    /// Started at construction, so the cut code can measure time since its last update from the
    /// first use.
    /// </summary>
    readonly Stopwatch cutThrottle = Stopwatch.StartNew();
    (CutHandle, Vec3, Vec3, double, Vec3, Vec3)? cutDrag;
    IReadOnlyList<MachinePose>? simPoses;
    ToolpathData? simData;
    double[] simT = [];
    HashSet<int> collisionSet = new();
    readonly Stopwatch simClock = new();
    double simLastTick;
    bool beadAdded;
    DragState? drag;
    (VolumePaint Obj, Vec3 LastWorld, int Stamps)? stroke;
    PaintSnapshot? strokeBefore;
    readonly Dictionary<(Guid, int), VolumePaint> paints = new();
    Point downPos;
    DateTime downTime, lastHover;
    MouseButton downButton;
    (Guid Id, int VolumeIndex, int Tri) lastFace = (Guid.Empty, -1, -1);
    bool suppressRange, syncingSliders, syncingSpeed, syncingSim, settingTime;
    int previewVersion;
    double lastBuildMs, lastUploadMs, frameAvgMs;
    /// <summary>
    /// Not started until the first rendered frame, so the first OnFrame only starts timing.
    /// </summary>
    readonly Stopwatch frameClock = new();
    IReadOnlyList<int>? motionLayerStartsForFlatten;

    public RALRAVIKViewport()
    {
        // Reads Kinematics before any binding applies, so the bed is built from the property's
        // registered default.
        bed = new BedScene(Kinematics.Machine);
        // Z is up and the clip range runs from 1 to 1e5 scene units; ApplyProjection copies both
        // clip planes to any camera that replaces this one.
        vp = new Viewport3DX
        {
            EffectsManager = new DefaultEffectsManager(),
            Camera = new HelixToolkit.Wpf.SharpDX.PerspectiveCamera { FieldOfView = 40, UpDirection = new M3D.Vector3D(0, 0, 1), NearPlaneDistance = 1, FarPlaneDistance = 1e5 },
        };
        vp.Items.Add(new AmbientLight3D { Color = Color.FromRgb(0x60, 0x60, 0x60) });
        vp.Items.Add(new DirectionalLight3D { Direction = new M3D.Vector3D(-0.35, -0.55, -0.76) });
        // Supplies the border-highlight effect that ModelLayer.SelectionEffect names.
        vp.Items.Add(new PostEffectMeshBorderHighlight { EffectName = ModelLayer.SelectionEffect, Color = new SharpDX.Color4(1f, 0.55f, 0.12f, 1f) });
        // These elements share partFrame's transform, so moving the part frame moves the bed,
        // models, preview and overlays together.
        foreach (Element3D e in new Element3D[] { bed.Root, models.Root, preview.Root, faceHighlight, plateOutlines, plateLabels, collisionMarkers, beadHead, gizmo.Root })
            partFrame.Children.Add(e);
        vp.Items.Add(partFrame);
        vp.Items.Add(machineRoot);

        preview.ExtruderColors = ExtruderColors;
        preview.TubeBudget = TubeBudget;
        bead.ExtruderColors = ExtruderColors;
        viewCube.ViewRequested += (_, v) => SetCameraView(v);
        // In a Grid, later children draw on top, so the viewport goes in first and the plate bar
        // and view cube cover it.
        layout.Children.Add(vp);
        layout.Children.Add(plateBar);
        layout.Children.Add(viewCube);
        Content = layout;
        Focusable = true;
        // CompositionTarget.Rendering is a static event. Subscribing only while loaded keeps it
        // from holding an unloaded control and stops frame timing while the control is off screen.
        Loaded += (_, _) => CompositionTarget.Rendering += OnFrame;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;

        // Overlays must exist before ApplyTheme styles them. SetCameraView runs last; before
        // layout the actual size is 0, so ZoomToFit's Max(1, …) clamps both sides to 1 and uses an
        // aspect of 1.
        HookInput();
        BuildOverlays();
        ApplyTheme();
        ApplyEnvelope();
        ApplyAntiAliasing();
        SetCameraView(CameraView.Iso);
    }

    /// <summary>
    /// Registers a dependency property on this control type. When a changed callback is given, it
    /// receives the cast new value; for reference types that value may be null. twoWay makes
    /// bindings two-way by default. DependencyProperty.Register throws if a name is registered
    /// twice for the same type.
    /// </summary>
    static DependencyProperty Reg<T>(string name, T def, Action<RALRAVIKViewport, T>? changed = null, bool twoWay = false)
        => DependencyProperty.Register(name, typeof(T), typeof(RALRAVIKViewport), new FrameworkPropertyMetadata(def,
            twoWay ? FrameworkPropertyMetadataOptions.BindsTwoWayByDefault : FrameworkPropertyMetadataOptions.None,
            changed == null ? null : (d, e) => changed((RALRAVIKViewport)d, (T)e.NewValue!)));

    /// <summary>
    /// The default is a single RALRAVIKKinematics instance held by the metadata, so every viewport
    /// shares it until its own value is set.
    /// </summary>
    public static readonly DependencyProperty KinematicsProperty = Reg<IKinematics>(nameof(Kinematics), new RALRAVIKKinematics());

    // ---------------------------------------------------------------- bindable wrappers
    public IEnumerable<ModelObject>? Objects { get => (IEnumerable<ModelObject>?)GetValue(ObjectsProperty); set => SetValue(ObjectsProperty, value); }
    public SlicedModel? SlicedModel { get => (SlicedModel?)GetValue(SlicedModelProperty); set => SetValue(SlicedModelProperty, value); }
    public MotionResult? MotionResult { get => (MotionResult?)GetValue(MotionResultProperty); set => SetValue(MotionResultProperty, value); }
    /// <summary>Forward kinematics for previews and simulations built from machine poses.</summary>
    public IKinematics Kinematics { get => (IKinematics)GetValue(KinematicsProperty); set => SetValue(KinematicsProperty, value); }
    public ViewerTheme Theme { get => (ViewerTheme)GetValue(ThemeProperty); set => SetValue(ThemeProperty, value); }
    public bool ShowEnvelope { get => (bool)GetValue(ShowEnvelopeProperty); set => SetValue(ShowEnvelopeProperty, value); }
    public EnvelopeKind Envelope { get => (EnvelopeKind)GetValue(EnvelopeProperty); set => SetValue(EnvelopeProperty, value); }
    public bool ShowBed { get => (bool)GetValue(ShowBedProperty); set => SetValue(ShowBedProperty, value); }
    public bool ShowGrid { get => (bool)GetValue(ShowGridProperty); set => SetValue(ShowGridProperty, value); }
    public bool ShowShadows { get => (bool)GetValue(ShowShadowsProperty); set => SetValue(ShowShadowsProperty, value); }
    public bool IsOrthographic { get => (bool)GetValue(IsOrthographicProperty); set => SetValue(IsOrthographicProperty, value); }
    public bool ShowModels { get => (bool)GetValue(ShowModelsProperty); set => SetValue(ShowModelsProperty, value); }
    public bool ShowOverlay { get => (bool)GetValue(ShowOverlayProperty); set => SetValue(ShowOverlayProperty, value); }
    public GizmoMode GizmoMode { get => (GizmoMode)GetValue(GizmoModeProperty); set => SetValue(GizmoModeProperty, value); }
    public bool SnapEnabled { get => (bool)GetValue(SnapEnabledProperty); set => SetValue(SnapEnabledProperty, value); }
    public GizmoSpace GizmoSpace { get => (GizmoSpace)GetValue(GizmoSpaceProperty); set => SetValue(GizmoSpaceProperty, value); }
    public double MoveSnap { get => (double)GetValue(MoveSnapProperty); set => SetValue(MoveSnapProperty, value); }
    public double RotateSnap { get => (double)GetValue(RotateSnapProperty); set => SetValue(RotateSnapProperty, value); }
    public double ScaleSnap { get => (double)GetValue(ScaleSnapProperty); set => SetValue(ScaleSnapProperty, value); }
    public bool LayOnFaceMode { get => (bool)GetValue(LayOnFaceModeProperty); set => SetValue(LayOnFaceModeProperty, value); }
    public bool LayOnFaceAutoApply { get => (bool)GetValue(LayOnFaceAutoApplyProperty); set => SetValue(LayOnFaceAutoApplyProperty, value); }
    public int AntiAliasing { get => (int)GetValue(AntiAliasingProperty); set => SetValue(AntiAliasingProperty, value); }
    public bool AdaptiveAntiAliasing { get => (bool)GetValue(AdaptiveAntiAliasingProperty); set => SetValue(AdaptiveAntiAliasingProperty, value); }
    public bool ShowViewCube { get => (bool)GetValue(ShowViewCubeProperty); set => SetValue(ShowViewCubeProperty, value); }
    public bool AutoDropToBed { get => (bool)GetValue(AutoDropToBedProperty); set => SetValue(AutoDropToBedProperty, value); }
    public bool ColorObjectsByExtruder { get => (bool)GetValue(ColorObjectsByExtruderProperty); set => SetValue(ColorObjectsByExtruderProperty, value); }
    public double CutGap { get => (double)GetValue(CutGapProperty); set => SetValue(CutGapProperty, value); }
    /// <summary>
    /// Read-only to callers; PublishSelection writes it through SelectedObjectsKey.
    /// </summary>
    public IReadOnlyList<ModelObject> SelectedObjects => (IReadOnlyList<ModelObject>)GetValue(SelectedObjectsProperty);

    // ---------------------------------------------------------------- events
    public event EventHandler<string>? Diagnostic;
    public event EventHandler<PickedEventArgs>? Picked;
    public event EventHandler<FacePickedEventArgs>? FacePicked;
    public event EventHandler<CutEventArgs>? CutRequested;
    public event EventHandler<CutEventArgs>? CutPlaneChanged;
    /// <summary>One per object at the end of a move / rotate / scale / drop / lay-on-face: the edit for undo.</summary>
    public event EventHandler<(ModelObject Object, Transform3 Before, Transform3 After, string Kind)>? ObjectTransformed;

    // ---------------------------------------------------------------- scene and selection
    void OnObjectsChanged(IEnumerable<ModelObject>? objects) => SetScene(objects ?? Array.Empty<ModelObject>());

    /// <summary>Shows these objects (plus the wipe tower) as the scene; the selection keeps the objects still in it.</summary>
    public void SetScene(IEnumerable<ModelObject> objects)
    {
        // Replaces the scene list. A cut in progress is cancelled when its object is gone, and the
        // hover reference is dropped because it may point at a removed object.
        sceneObjects = objects.ToList();
        if (cutObject != null && !sceneObjects.Contains(cutObject)) CancelCut();
        hovered = null;
        RebuildModels();
        // Published after the rebuild so the gizmo is placed against the new visuals.
        PublishSelection();
    }

    public void Select(IEnumerable<ModelObject> objects)
    {
        // Copied first: if the caller passes the current selection, clearing it below would
        // otherwise empty the sequence being read.
        var list = objects.ToList();
        foreach (var o in selection) MarkSelected(o, false);
        selection.Clear();
        foreach (var o in list)
            if (models.Get(o.Id) != null && !selection.Contains(o)) { selection.Add(o); MarkSelected(o, true); }
        PublishSelection();
    }

    public void Toggle(ModelObject o)
    {
        // Removal always succeeds for a selected object. Adding needs a visual, so toggling an
        // object that is not in the scene does nothing but republish.
        if (selection.Remove(o)) MarkSelected(o, false);
        else if (models.Get(o.Id) != null) { selection.Add(o); MarkSelected(o, true); }
        PublishSelection();
    }

    public void ClearSelection() => Select(Array.Empty<ModelObject>());

    /// <summary>
    /// Does nothing for an object without a visual; otherwise flags it and refreshes its materials
    /// to show or hide the highlight.
    /// </summary>
    void MarkSelected(ModelObject o, bool on)
    {
        if (models.Get(o.Id) is not { } v) return;
        v.Selected = on;
        models.UpdateMaterials(v);
    }

    void PublishSelection()
    {
        // Publishes a fresh array, so later changes to the selection list do not alter a value a
        // listener already holds.
        SetValue(SelectedObjectsKey, selection.ToArray());
        UpdateGizmoPlacement();
    }

    /// <summary>
    /// Selected objects without a visual add an empty box, so a selection made only of such objects
    /// yields an empty result, which ZoomToFit replaces with the bed.
    /// </summary>
    BBox3 SelectionBounds() => selection.Aggregate(BBox3.Empty, (b, o) => b.Union(models.Get(o.Id)?.WorldBounds ?? BBox3.Empty));

    BBox3 SceneBounds()
    {
        var b = models.Objects.Aggregate(BBox3.Empty, (a, v) => a.Union(v.WorldBounds));
        // The toolpath bounds count only while the preview is shown and has data.
        return ShowPreview && preview.Data is { } d ? b.Union(d.Bounds) : b;
    }

    bool InsideEnvelope(Vec3 p) => bed.Inside(p, Envelope);

    /// <summary>Part coordinates to world: the part frame rides on the machine table while the machine is shown.</summary>
    Vec3 WorldOfPart(Vec3 p) => Conv.V(partFrame.Transform.Value.Transform(Conv.P(p)));

    /// <summary>The object, volume and triangle under <paramref name="p"/>. <paramref name="requireMesh"/> keeps only
    /// model-volume triangles; without <paramref name="ignorePlane"/> a miss that hits the bed returns the bed point.</summary>
    PickResult Pick(Point p, bool requireMesh = false, bool ignorePlane = false)
    {
        IList<HitTestResult> hits;
        // A hit test that throws is treated as a miss.
        try { hits = vp.FindHits(p); } catch { return PickResult.None; }
        // The ray is in part coordinates, so the hit point org + dir·distance is in part space
        // too.
        var (org, dir) = RayPart(p);
        // Hits are walked in the order FindHits returns them, and the first one that qualifies is
        // the result.
        foreach (var h in hits)
        {
            // A bed hit returns the bed point with an up normal, unless mesh-only or
            // plane-ignoring picks were asked for; in that case it falls to the next check and is
            // skipped for lacking a PickTag.
            if (h.ModelHit is Element3D { Tag: "bed" } && !requireMesh && !ignorePlane)
                return new PickResult(null, -1, -1, org + dir * h.Distance, Vec3.UnitZ);
            // Skips anything without a PickTag, tags whose object has no visual, and volume
            // indices beyond the object's volume list.
            if (h.ModelHit is not Element3D { Tag: PickTag tag } e || models.Get(tag.ObjectId) is not { } ov || tag.VolumeIndex >= ov.Vols.Count)
                continue;
            var vv = ov.Vols[tag.VolumeIndex];
            if (requireMesh && vv.Vol.Kind != VolumeKind.Model) continue;
            int tri = -1;
            // Maps the hit's vertex indices to a mesh triangle three ways. The model mesh is
            // searched by its three indices. The paint mesh looks up its source table, where
            // vertex index 7 means paint triangle 2, giving the source triangle if that entry
            // exists and -1 otherwise. Any other overlay returns vertex index / 3 directly.
            if (h.TriangleIndices is { } ti)
                tri = ReferenceEquals(e, vv.Model) ? ModelLayer.FindTriangle(vv, ti.Item1, ti.Item2, ti.Item3)
                    : ReferenceEquals(e, vv.Paint) ? (vv.PaintSource is { } src && ti.Item1 / 3 < src.Length ? src[ti.Item1 / 3] : -1)
                    : ti.Item1 / 3;                       // colour overlay: one unindexed triangle per mesh triangle
            // A mesh-only pick needs a real triangle, so hits that map to -1 are skipped.
            if (requireMesh && tri < 0) continue;
            var normal = Conv.V(h.NormalAtHit);
            // The renderer's normal is replaced by one computed from the mesh triangle under the
            // object's transform times the volume's transform. A mirroring transform reverses the
            // winding, so the cross product is negated to keep the normal pointing outward.
            if (tri >= 0 && tri < vv.Vol.Mesh.Triangles.Count)
            {
                var xf = ov.Obj.Transform * vv.Vol.Transform;
                var (a, b, c) = vv.Vol.Mesh.Triangles[tri];
                var pa = xf.Apply(vv.Vol.Mesh.Vertices[a]);
                normal = (xf.Apply(vv.Vol.Mesh.Vertices[b]) - pa).Cross(xf.Apply(vv.Vol.Mesh.Vertices[c]) - pa).Normalized();
                if (xf.Mirrors) normal = -normal;
            }
            return new PickResult(ov.Obj, tag.VolumeIndex, tri, org + dir * h.Distance, normal);
        }
        return PickResult.None;
    }

    // ---------------------------------------------------------------- placement
    /// <summary>Applies a transform to an object: drag previews only move its visuals; a final one also settles its
    /// bounds and envelope state, reports a moved wipe tower and raises <see cref="ObjectTransformed"/>.</summary>
    void SetObjectTransform(ModelObject o, Transform3 t, string kind, bool final, Transform3 start)
    {
        o.Transform = t;
        if (models.Get(o.Id) is { } v)
        {
            // A final edit refreshes the visual, including its bounds and the envelope check; drag
            // previews only reapply transforms, which is cheaper.
            if (final) models.Refresh(v, InsideEnvelope);
            else models.ApplyTransforms(v);
        }
        // Drag previews stop here: no tower update and no undo event.
        if (!final) return;
        // Compares by reference, since only the exact wipe-tower object should trigger the tower
        // update.
        if (ReferenceEquals(o, towerObj)) TowerMoved();
        ObjectTransformed?.Invoke(this, (o, start, t, kind));
    }

    /// <summary>Puts each object's lowest point on the bed; null means the selection, or every object when none is selected.</summary>
    public void DropToBed(IEnumerable<ModelObject>? objects)
    {
        // Enumerates a copy, because SetObjectTransform can raise events whose handlers may change
        // the selection or the scene.
        foreach (var o in (objects ?? (selection.Count > 0 ? selection : sceneObjects)).ToList())
        {
            // Skips objects with no visual or empty bounds, and those whose lowest point is
            // already within 1e-9 of zero, so they raise no event.
            if (models.Get(o.Id) is not { WorldBounds: { IsEmpty: false } b } || Math.Abs(b.Min.Z) < 1e-9) continue;
            var start = o.Transform.Clone();
            // The delta is multiplied on the left, applying a world-space shift after the object's
            // existing transform.
            SetObjectTransform(o, Core.Placement.DropToBedDelta(b) * start, "drop", true, start);
        }
        // Placed once after the loop rather than once per object.
        UpdateGizmoPlacement();
    }

    /// <summary>Turns the object so the face with world normal <paramref name="normal"/> points down, lying on the bed.</summary>
    public void LayOnFace(ModelObject o, Vec3 normal)
    {
        var start = o.Transform.Clone();
        // Always raises ObjectTransformed, even when the computed rotation leaves the object
        // unchanged.
        SetObjectTransform(o, Core.LayOnFace.TransformFor(o.WorldMesh(), normal) * start, "layonface", true, start);
        UpdateGizmoPlacement();
    }

    // ---------------------------------------------------------------- camera
    public void SetCameraView(CameraView view)
    {
        var z = new M3D.Vector3D(0, 0, 1);
        // Iso looks along (1, 1, -1), from the −X, −Y side and above. Front looks along +Y, so the
        // camera sits on the −Y side. Top and Bottom set Y as the up vector, because Z is parallel
        // to their view direction.
        var (look, up) = view switch
        {
            CameraView.Top => (new M3D.Vector3D(0, 0, -1), new M3D.Vector3D(0, 1, 0)),
            CameraView.Bottom => (new M3D.Vector3D(0, 0, 1), new M3D.Vector3D(0, -1, 0)),
            CameraView.Front => (new M3D.Vector3D(0, 1, 0), z),
            CameraView.Back => (new M3D.Vector3D(0, -1, 0), z),
            CameraView.Left => (new M3D.Vector3D(1, 0, 0), z),
            CameraView.Right => (new M3D.Vector3D(-1, 0, 0), z),
            _ => (new M3D.Vector3D(1, 1, -1), z),
        };
        var c = (ProjectionCamera)vp.Camera;
        c.LookDirection = look;
        c.UpDirection = up;
        // Only the direction is set here; ZoomToFit then chooses position and distance.
        ZoomToFit(false);
    }

    /// <summary>Keeps the view direction and frames the selection (or the whole scene, else the bed).</summary>
    public void ZoomToFit(bool selectionOnly)
    {
        var b = selectionOnly ? SelectionBounds() : SceneBounds();
        // With nothing to frame, a box the size of the bed and 10 units tall is used, so the
        // camera always gets a finite target.
        if (b.IsEmpty) b = new BBox3(new Vec3(-bed.BedSize / 2, -bed.BedSize / 2, 0), new Vec3(bed.BedSize / 2, bed.BedSize / 2, 10));
        var c = (ProjectionCamera)vp.Camera;
        var look = c.LookDirection; look.Normalize();
        // The radius is half the box's diagonal, at least 1, so a tiny or flat box still gives a
        // usable distance.
        double r = Math.Max(1, b.Size.Length / 2);
        var target = Conv.P(WorldOfPart(b.Center));
        // The height-to-width ratio, capped at 1: an 800×400 viewport gives 0.5, and a tall one
        // gives 1.
        double aspect = Math.Min(1, Math.Max(1, vp.ActualHeight) / Math.Max(1, vp.ActualWidth));
        // The field of view is scaled by the aspect to fit the short side. With a 40° field and
        // aspect 0.5, tan 20° · 0.5 ≈ 0.182, the angle is ≈ 10.3° and its sine ≈ 0.179, giving a
        // distance ≈ 6.1r. With aspect 1 the distance is 1.1r / sin 20° ≈ 3.2r. An orthographic
        // camera uses 4r, and its width is widened by 1/aspect instead.
        double dist = c is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc
            ? 1.1 * r / Math.Sin(Math.Atan(Math.Tan(pc.FieldOfView * Math.PI / 360) * aspect))
            : 4 * r;
        if (c is HelixToolkit.Wpf.SharpDX.OrthographicCamera oc) oc.Width = 2.2 * r / aspect;
        c.Position = target - look * dist;
        // The look vector's length is the distance, so position plus look lands on the target;
        // ApplyProjection relies on this to find the target and distance.
        c.LookDirection = look * dist;
        viewCube.Sync(c.LookDirection, c.UpDirection);
        UpdateGizmoPlacement();
    }

    void ApplyProjection(bool orthographic)
    {
        var c = (ProjectionCamera)vp.Camera;
        // The 40° field is fixed here, matching the constructor's camera. The current distance to
        // the target is taken as the length of the look vector.
        double fov = 40, half = Math.Tan(fov * Math.PI / 360), dist = c.LookDirection.Length;
        var look = c.LookDirection; look.Normalize();
        var target = c.Position + c.LookDirection;
        ProjectionCamera n;
        // The orthographic width matches the perspective view at the target plane: a distance of
        // 100 gives 2 · 100 · tan 20° ≈ 72.8.
        if (orthographic) n = new HelixToolkit.Wpf.SharpDX.OrthographicCamera { Width = 2 * dist * half };
        else
        {
            // The inverse of the conversion above: a width of 72.8 gives a distance of 100 again,
            // so toggling back and forth keeps the framing.
            dist = c is HelixToolkit.Wpf.SharpDX.OrthographicCamera oc ? oc.Width / (2 * half) : dist;
            n = new HelixToolkit.Wpf.SharpDX.PerspectiveCamera { FieldOfView = fov };
        }
        n.Position = target - look * dist;
        n.LookDirection = look * dist;
        n.UpDirection = c.UpDirection;
        n.NearPlaneDistance = c.NearPlaneDistance;
        n.FarPlaneDistance = c.FarPlaneDistance;
        // The camera object is replaced rather than changed; the up vector and clip planes were
        // copied so the view does not jump.
        vp.Camera = n;
        UpdateGizmoPlacement();
    }

    /// <summary>Renders the current scene from <paramref name="view"/> to a PNG, then puts the camera back.</summary>
    public async Task<byte[]> RenderThumbnailPngAsync(int width, int height, CameraView view)
    {
        var c = (ProjectionCamera)vp.Camera;
        // The current view is saved, including an orthographic width, so it can be restored after
        // the capture.
        var (pos, look, up) = (c.Position, c.LookDirection, c.UpDirection);
        double orthoWidth = (c as HelixToolkit.Wpf.SharpDX.OrthographicCamera)?.Width ?? 0;
        gizmo.Visible = false;
        SetCameraView(view);
        // Yields at Render priority so the new camera is drawn before the bitmap is taken.
        await Dispatcher.Yield(DispatcherPriority.Render);
        var bitmap = vp.RenderBitmap(width, height);
        (c.Position, c.LookDirection, c.UpDirection) = (pos, look, up);
        if (c is HelixToolkit.Wpf.SharpDX.OrthographicCamera oc) oc.Width = orthoWidth;
        viewCube.Sync(look, up);
        UpdateGizmoPlacement();
        // Encodes the captured frame as PNG in memory and returns its bytes.
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        png.Save(ms);
        return ms.ToArray();
    }

    public FrameStats GetFrameStats() => new(frameAvgMs);

    void OnFrame(object? sender, EventArgs e)
    {
        // Skipped on the first frame, while the clock has not started, so there is no bogus
        // sample.
        if (frameClock.IsRunning)
        {
            double ms = frameClock.Elapsed.TotalMilliseconds;
            // A moving average weighted 0.1 per frame: an average of 16 ms and a 26 ms frame give
            // 17 ms. The first sample sets the average directly.
            frameAvgMs = frameAvgMs <= 0 ? ms : frameAvgMs * 0.9 + ms * 0.1;
        }
        frameClock.Restart();
    }

    // ---------------------------------------------------------------- appliers
    void PreviewFromBindings() => SetPreview(SlicedModel!, MotionResult!);

    void ApplyTheme()
    {
        bool dark = Theme == ViewerTheme.Dark;
        vp.BackgroundColor = dark ? Color.FromRgb(0x2B, 0x2F, 0x36) : Color.FromRgb(0xF2, 0xF3, 0xF5);
        bed.ApplyTheme(dark);
        models.ApplyShadowTheme(dark);
        StyleOverlays(dark);
        // The plate bar is rebuilt, not just restyled, after a theme change.
        RebuildPlateBar();
    }

    void ApplyEnvelope() => bed.SetEnvelope(ShowEnvelope, Envelope);

    void RecheckEnvelope() => models.RefreshAll(InsideEnvelope);

    void ApplyShadows(bool on)
    {
        models.SetShadows(on);
        // The rig exists only once the machine has been built, so shadows then reach it as well.
        if (rig != null) rig.ThrowShadows = on;
    }

    /// <summary>Multisampling at <see cref="AntiAliasing"/> samples; adaptive mode drops to 2 while more than two million
    /// toolpath segments are on screen.</summary>
    void ApplyAntiAliasing()
    {
        // Only renderers currently visible count toward the segment total.
        int segments = (preview.Root.Visibility == Visibility.Visible ? preview.Data?.SegmentCount ?? 0 : 0)
            + (bead.Root.Visibility == Visibility.Visible ? bead.Data?.SegmentCount ?? 0 : 0);
        // With adaptive mode on, more than 2,000,000 segments caps the samples at 2; otherwise the
        // setting is used as is.
        int n = AdaptiveAntiAliasing && segments > 2_000_000 ? Math.Min(AntiAliasing, 2) : AntiAliasing;
        // Rounds down to a supported level: 6 gives Four, 3 gives Two, and 1 or less disables
        // multisampling.
        vp.MSAA = n >= 8 ? MSAALevel.Eight : n >= 4 ? MSAALevel.Four : n >= 2 ? MSAALevel.Two : MSAALevel.Disable;
    }
}
