/*
 * Gizmo drags, the layer-height editor and model painting for the viewport. During a drag,
 * UpdateDrag rebuilds each object's preview from its start transform on every mouse move, and
 * EndDrag sends the final state once. SetLayerHeightProfile shows the height panel, whose edits
 * redraw a colour band overlay and raise LayerHeightProfileChanged. Painting keeps one cached
 * VolumePaint per object and volume. Snapshots taken before and after each brush, fill or clear go
 * out through StrokeCompleted for undo. Overlays are redrawn only while a paint tool is active and
 * the edited channel is the displayed one.
 */
using HxColor = SharpDX.Color4;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.SharpDX.Core;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Internal;
using RALRAVIK.Viewer.Scene;
using RALRAVIK.Viewer.Rendering;

namespace RALRAVIK.Viewer;

/// <summary>The interactive 3D viewport: HelixToolkit SceneView + the model layer. Hosted by the desktop app.</summary>
public sealed partial class RALRAVIKViewport : UserControl
{
    /// <summary>
    /// The delta is always measured from the drag start, not from the previous move, so repeated
    /// calls never accumulate error. Each object's preview is rebuilt from its recorded start
    /// transform and sent with final=false. drag must be set before this is called.
    /// </summary>
    private void UpdateDrag(Point p)
    {
        var d = drag!;
        var handle = d.Handle;
        Vec3 center = d.Center;
        var (origin, dir) = RayPart(p);
        // Shift inverts the snap setting: with SnapEnabled on, holding Shift turns snapping off,
        // and with it off, Shift turns snapping on.
        bool snap = SnapEnabled ^ Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        Transform3 totalDelta = Transform3.Identity;
        string kind = "move";

        // Axis values 4 and up are plane handles, and Axis-4 picks the plane's normal from d.Axes,
        // so handles 4, 5 and 6 use normals 0, 1 and 2.
        if (handle.Op == GizmoMode.Move && handle.Axis >= 4)
        {
            // Plane translation: project onto the two axes spanning the plane.
            int i = handle.Axis - 4; Vec3 normal = d.Axes[i];
            var hit = RALRAVIK.Viewer.Scene.Gizmo.PlanePoint(center, normal, origin, dir);
            // A ray that gives no plane hit leaves every object where its last preview put it.
            if (hit is null) return;
            Vec3 delta = hit.Value - d.StartPlanePoint;
            // The plane is spanned by the other two axes: for i=0 these are axes 1 and 2, and for
            // i=2 they are axes 0 and 1. Projecting onto them drops any drift along the normal,
            // and each component is snapped on its own.
            Vec3 ax1 = d.Axes[(i + 1) % 3], ax2 = d.Axes[(i + 2) % 3];
            double p1 = delta.Dot(ax1), p2 = delta.Dot(ax2);
            if (snap) { p1 = RALRAVIK.Viewer.Scene.Gizmo.Snap(p1, MoveSnap); p2 = RALRAVIK.Viewer.Scene.Gizmo.Snap(p2, MoveSnap); }
            Vec3 tot = ax1 * p1 + ax2 * p2;
            lastPlaneDelta = tot;
            foreach (var (o, start) in d.Objects)
            {
                // As in the pivot products below, the rightmost factor applies first, so the
                // translation acts in world space after the object's own start transform.
                var preview = Transform3.Translation(tot) * start;
                SetObjectTransform(o, ConstrainTower(o, preview), "move", false, start);
            }
            UpdateGizmoPlacement(center + tot);
            return;
        }
        else if (handle.Op == GizmoMode.Move)
        {
            Vec3 axis = d.Axes[handle.Axis];
            double param = RALRAVIK.Viewer.Scene.Gizmo.AxisParam(center, axis, origin, dir);
            // A NaN parameter on either end, now or at the start, skips this update instead of
            // moving objects to an undefined position.
            if (double.IsNaN(param) || double.IsNaN(d.StartParam)) return;
            double delta = param - d.StartParam;
            if (snap) delta = RALRAVIK.Viewer.Scene.Gizmo.Snap(delta, MoveSnap);
            totalDelta = Transform3.Translation(axis * delta);
        }
        else if (handle.Op == GizmoMode.Rotate)
        {
            Vec3 axis = d.Axes[handle.Axis];
            kind = "rotate";
            // When PlaneAngle gives no angle, horizontal mouse travel is used at half a degree per
            // pixel, so 40 px to the right gives 20°. The angle is in degrees until it is
            // converted to radians below.
            double angle = RALRAVIK.Viewer.Scene.Gizmo.PlaneAngle(center, axis, origin, dir, d.StartRef) ?? (p.X - d.StartMouse.X) * 0.5;
            if (snap) angle = RALRAVIK.Viewer.Scene.Gizmo.Snap(angle, RotateSnap);
            // Rotates about the gizmo centre: move the centre to the origin, rotate, then move it
            // back.
            totalDelta = Transform3.Translation(center) * Transform3.Rotation(axis, angle * Math.PI / 180.0) * Transform3.Translation(-center);
        }
        else // Scale
        {
            kind = "scale";
            Vec3 scale;
            // Axis 3 is uniform scale, taken as the ratio of screen distances from the gizmo
            // centre. A drag begun 50 px from the centre and now at 75 px gives u=1.5. If the drag
            // began within 2 px of the centre there is no usable ratio, so u stays 1.
            if (handle.Axis == 3)
            {
                double r0 = (d.StartMouse - d.CenterScreen).Length;
                double r1 = (p - d.CenterScreen).Length;
                double u = r0 > 2 ? r1 / r0 : 1.0;
                // A snapped value is floored at ScaleSnap so snapping cannot give zero, and the
                // 0.01 floor stops objects from collapsing or mirroring.
                if (snap) u = Math.Max(ScaleSnap, RALRAVIK.Viewer.Scene.Gizmo.Snap(u, ScaleSnap));
                u = Math.Max(0.01, u);
                scale = new Vec3(u, u, u);
            }
            else
            {
                Vec3 axis = d.Axes[handle.Axis];
                double param = RALRAVIK.Viewer.Scene.Gizmo.AxisParam(center, axis, origin, dir);
                // The ratio divides by the start parameter, so a grab taken almost at the centre
                // (|StartParam| < 1e-6) is ignored. Grabbed at 2 units along the axis and now at
                // 3, the ratio is 1.5. A cursor that crosses the centre gives a negative ratio,
                // which is clamped to 0.01.
                if (double.IsNaN(param) || Math.Abs(d.StartParam) < 1e-6) return;
                double ratio = param / d.StartParam;
                if (snap) ratio = Math.Max(ScaleSnap, RALRAVIK.Viewer.Scene.Gizmo.Snap(ratio, ScaleSnap));
                ratio = Math.Max(0.01, ratio);
                // Only the grabbed axis is scaled, and the other two components stay 1.
                scale = new Vec3(handle.Axis == 0 ? ratio : 1, handle.Axis == 1 ? ratio : 1, handle.Axis == 2 ? ratio : 1);
                // In local mode each object is scaled in its own frame about its LocalCenter, by
                // multiplying on the right of start. This branch returns early, so d.LastDelta is
                // not updated and the gizmo is not moved.
                if (d.Local && handle.Axis < 3)
                {
                    foreach (var (o, start) in d.Objects)
                    {
                        Vec3 lc = LocalCenter(o);
                        var preview = start * Transform3.Translation(lc) * Transform3.Scale(scale) * Transform3.Translation(-lc);
                        SetObjectTransform(o, ConstrainTower(o, preview), "scale", false, start);
                    }
                    return;
                }
            }
            totalDelta = Transform3.Translation(center) * Transform3.Scale(scale) * Transform3.Translation(-center);
        }

        // Records the world-space delta of the latest update in the drag state.
        d.LastDelta = totalDelta;
        foreach (var (o, start) in d.Objects)
        {
            var preview = totalDelta * start;
            SetObjectTransform(o, ConstrainTower(o, preview), kind, false, start);
        }
        // Only moves carry the gizmo along; rotation and scale keep it at the drag centre.
        if (handle.Op == GizmoMode.Move) UpdateGizmoPlacement(totalDelta.Apply(center));
    }

    private void EndDrag()
    {
        // drag is cleared first, then each object's current transform is sent again with
        // final=true and its start transform, giving one undo entry per object for the whole
        // gesture.
        var d = drag!; drag = null;
        string kind = d.Handle.Op switch { GizmoMode.Rotate => "rotate", GizmoMode.Scale => "scale", _ => "move" };
        // Final state as an edit event (one undo per gesture, per object).
        foreach (var (o, start) in d.Objects) SetObjectTransform(o, o.Transform, kind, true, start);
        // Rotating or scaling can push geometry through the bed, so AutoDropToBed runs only after
        // those, never after a move.
        if (AutoDropToBed && d.Handle.Op != GizmoMode.Move) DropToBed(d.Objects.Select(x => x.o));
        UpdateGizmoPlacement();
    }
    public ModelObject? LayerHeightObject => heightObject;
    public RALRAVIK.Viewer.Controls.LayerHeightPanel LayerHeightEditor => heightPanel;
    public event EventHandler<LayerHeightProfileEventArgs>? LayerHeightProfileChanged;

    public void SetLayerHeightProfile(ModelObject obj, IReadOnlyList<(double Z, double Height)> profile, double minHeight=0.05, double maxHeight=0.35)
    {
        // Nothing happens for an object that the model layer does not know.
        var v = models.Get(obj.Id); if (v == null) return;
        // The panel is added to the layout and subscribed only once. Later calls reuse it without
        // doubling the handlers. Live edits raise non-final events and a finished edit raises a
        // final one.
        if (!layout.Children.Contains(heightPanel))
        {
            layout.Children.Add(heightPanel);
            heightPanel.Edited += (_, _) => { RefreshHeightBand(); RaiseProfile(false); };
            heightPanel.EditFinished += (_, _) => { RefreshHeightBand(); RaiseProfile(true); };
        }
        heightObject = obj;
        // Empty bounds give a panel height of 10, and otherwise the top is at least 0.5.
        double top = v.WorldBounds.IsEmpty ? 10 : Math.Max(0.5, v.WorldBounds.Max.Z);
        heightPanel.Load(obj.Name, profile, top, minHeight, maxHeight); heightPanel.SetTheme(panelBg, panelFg);
        heightPanel.Visibility = Visibility.Visible; UpdateGizmoSuppression(); RefreshHeightBand();
    }

    public IReadOnlyList<(double Z, double Height)>? GetLayerHeightProfile()
        => heightObject == null ? null : heightPanel.Profile;

    public void CloseLayerHeightEditor()
    {
        // Removes the band overlay from every volume of the edited object before closing, then
        // recomputes suppression so the gizmo can come back.
        if (heightObject != null)
        {
            var v = models.Get(heightObject.Id);
            if (v != null) for (int i=0;i<v.Vols.Count;i++) models.SetPaintOverlay(v,i,null,false);
        }
        heightObject = null; heightPanel.Visibility = Visibility.Collapsed; UpdateGizmoSuppression();
    }

    private void RaiseProfile(bool final)
    { if (heightObject != null) LayerHeightProfileChanged?.Invoke(this,
        new LayerHeightProfileEventArgs(heightObject, heightPanel.Profile, final)); }

    /// <summary>
    /// Slices every world-space triangle of each model-part volume into horizontal slabs. The slab
    /// height is max(0.1, top/300), so a 60-high object uses 0.2 and a 15-high one hits the 0.1
    /// floor. Each slab piece is coloured by the panel's height at the slab middle, mapped to 0..1
    /// over min..max, and the span floor keeps that division finite.
    /// </summary>
    private void RefreshHeightBand()
    {
        if (heightObject == null || models.Get(heightObject.Id) is not { } v) return;
        double min = heightPanel.MinLayerHeight, span = Math.Max(1e-9, heightPanel.MaxLayerHeight-min);
        double extent = v.WorldBounds.IsEmpty ? 1 : v.WorldBounds.Max.Z;
        double step = Math.Max(0.1, extent/300.0); Vec3 light = new Vec3(-0.35,-0.55,0.76).Normalized();
        for (int vi=0; vi<v.Vols.Count; vi++)
        {
            var vol = v.Vols[vi].Vol; if (vol.Kind != VolumeKind.ModelPart) continue;
            // Pieces are clipped in world Z but stored back in the volume's local space through
            // the inverse of object times volume transform.
            var xf = heightObject.Transform * vol.Transform; var inv = Invert(xf);
            var mesh = vol.Mesh; var pos = new Vector3Collection(); var col = new Color4Collection(); var owners = new List<int>();
            for (int t=0;t<mesh.Triangles.Count;t++)
            {
                var tri = mesh.Triangles[t]; var a = xf.Apply(mesh.Vertices[tri.A]); var b = xf.Apply(mesh.Vertices[tri.B]); var c = xf.Apply(mesh.Vertices[tri.C]);
                // Shading runs from .68 for faces turned from the light up to 1.0 for faces turned
                // toward it.
                var worldNormal = (b-a).Cross(c-a).Normalized(); float shade = (float)(.68 + .32*(.5+.5*worldNormal.Dot(light)));
                double zMin = Math.Min(a.Z, Math.Min(b.Z,c.Z)), zMax = Math.Max(a.Z, Math.Max(b.Z,c.Z));
                long firstBand = (long)Math.Floor(zMin/step);
                // The band == firstBand clause makes a flat triangle, with zMax on a band edge,
                // still get its one slab. With step 0.2 and z from 0.05 to 0.5, bands 0, 1 and 2
                // run, and band 3 stops because 0.6 is not below 0.5.
                for (long band = firstBand; band*step < zMax || band == firstBand; band++)
                {
                    double s0 = band*step, s1 = s0+step; var clipped = ClipSlab(new[]{a,b,c}, s0, s1);
                    // zMid is clamped to the triangle's own Z range, so a slab the triangle only
                    // partly covers samples a height inside the triangle.
                    if (clipped.Count < 3) continue; double zMid = (s0+s1)/2; var col4 = RALRAVIK.Viewer.Rendering.Palette.RampColor((float)((heightPanel.HeightAt(Math.Clamp(zMid, zMin, zMax))-min)/span));
                    col4 = new SharpDX.Color4(col4.Red*shade, col4.Green*shade, col4.Blue*shade, 1);
                    // Fan-triangulates the clipped convex polygon: n vertices give n-2 triangles.
                    // owners gets the same count, each naming the source triangle index.
                    for (int i=1;i+1<clipped.Count;i++) foreach (var wp in new[] { clipped[0], clipped[i], clipped[i+1] })
                        { pos.Add(Conv.V(inv.Apply(wp))); col.Add(col4); }
                    for (int i=1;i+1<clipped.Count;i++) owners.Add(t);
                }
            }
            // Every emitted vertex has its own index, and all normals are a fixed UnitZ.
            var geom = new MeshGeometry3D { Positions = pos, Colors = col, TriangleIndices = new IntCollection(Enumerable.Range(0, pos.Count)), Normals = new Vector3Collection(Enumerable.Repeat(SharpDX.Vector3.UnitZ, pos.Count)) };
            models.SetPaintOverlay(v, vi, geom, false, owners.ToArray());
        }
    }

    /// <summary>
    /// Clips a triangle to s0 ≤ z ≤ s1 against two half-planes in turn. Inner points, where f ≥ 0,
    /// are kept, and an edge whose sign changes adds the interpolated point at t = dp/(dp-dq). A
    /// result with fewer than 3 points is returned early as too small to draw.
    /// </summary>
    private static List<Vec3> ClipSlab(Vec3[] tri, double s0, double s1)
    {
        List<Vec3> Clip(List<Vec3> poly, Func<Vec3,double> f)
        {
            var r = new List<Vec3>();
            for (int i=0;i<poly.Count;i++) { var p=poly[i]; var q=poly[(i+1)%poly.Count]; double dp=f(p),dq=f(q); if (dp>=0) r.Add(p); if ((dp>=0)!=(dq>=0)) r.Add(p+(q-p)*(dp/(dp-dq))); }
            return r;
        }
        var start = Clip(new List<Vec3>(tri), v => v.Z - s0); return start.Count < 3 ? start : Clip(start, v => s1 - v.Z);
    }

    private static Transform3 Invert(Transform3 t)
    {
        // A singular transform, such as one with a zero scale, returns identity instead of
        // throwing.
        var m = Conv.ToMatrix3D(t); if (!m.HasInverse) return Transform3.Identity; m.Invert(); return Conv.ToTransform3(m);
    }

    /// <summary>Exercise the adaptive brush through its full pointer lifecycle under the render context.</summary>
    internal void TestLayerHeightStroke(double z0, double z1, double height, int steps=10)
    {
        // Applies steps+1 brush samples evenly from z0 to z1 inclusive, then refreshes once and
        // raises a single final profile event.
        for (int i=0;i<=steps;i++) heightPanel.Brush(z0 + (z1-z0)*i/steps, height, .35);
        RefreshHeightBand(); RaiseProfile(true);
    }

    public event EventHandler<PaintStrokeEventArgs>? StrokeCompleted;

    public PaintSnapshot? CapturePaint(ModelObject o, int volumeIndex, PaintChannel channel)
    {
        // Null when the volume index is out of range or the volume is not a model part.
        var p = PaintOf(o, volumeIndex); if (p == null) return null;
        var (flat, trees) = p.Capture(ChannelKey(channel));
        return new PaintSnapshot(o, volumeIndex, channel, flat, trees);
    }

    public void RestorePaint(PaintSnapshot s)
    {
        var p = PaintOf(s.Object, s.VolumeIndex); if (p == null) return;
        string k = ChannelKey(s.Channel);
        // The restored channel is committed before any redraw. The overlay is refreshed only if a
        // paint tool is active and the snapshot's channel is the displayed one.
        p.Restore(k, s.Flat.ToArray(), s.Trees); p.Commit(k);
        if (PaintTool != RALRAVIK.Viewer.Scene.PaintTool.None && s.Channel == PaintChannel) RefreshPaintOverlay(p);
        PaintChanged?.Invoke(this, new PaintChangedEventArgs(s.Object, s.VolumeIndex, k, s.Flat.Count));
    }

    /// <summary>The app's model-paint brush. Applicators edit logical app objects, never helper volumes.</summary>
    public PaintTool PaintTool { get => (PaintTool)GetValue(PaintToolProperty); set => SetValue(PaintToolProperty, value); }
    public PaintChannel PaintChannel { get => (PaintChannel)GetValue(PaintChannelProperty); set => SetValue(PaintChannelProperty, value); }
    public int PaintValue { get => (int)GetValue(PaintValueProperty); set => SetValue(PaintValueProperty, value); }
    public BrushShape BrushShape { get => (BrushShape)GetValue(BrushShapeProperty); set => SetValue(BrushShapeProperty, value); }
    public double BrushRadius { get => (double)GetValue(BrushRadiusProperty); set => SetValue(BrushRadiusProperty, value); }
    /// <summary>Smart-fill flat-surface tolerance in degrees.</summary>
    public double SmartFillAngle { get => (double)GetValue(SmartFillAngleProperty); set => SetValue(SmartFillAngleProperty, value); }
    public event EventHandler<PaintChangedEventArgs>? PaintChanged;

    /// <summary>
    /// Any channel other than Seam and Mmu maps to the "support" key.
    /// </summary>
    private static string ChannelKey(PaintChannel c) => c switch { PaintChannel.Seam => "seam", PaintChannel.Mmu => "mmu", _ => "support" };

    private VolumePaint? PaintOf(ModelObject o, int vi)
    {
        // Only model-part volumes within range are paintable.
        if (vi < 0 || vi >= o.Volumes.Count || o.Volumes[vi].Kind != VolumeKind.ModelPart) return null;
        // The cache is keyed by object id and volume index. An entry whose volume is a different
        // instance from the object's current one is replaced by a new VolumePaint.
        if (!paints.TryGetValue((o.Id, vi), out var p) || !ReferenceEquals(p.Vol, o.Volumes[vi]))
            paints[(o.Id, vi)] = p = new VolumePaint(o, vi);
        return p;
    }

    private void OnPaintToolChanged()
    {
        bool on = PaintTool != RALRAVIK.Viewer.Scene.PaintTool.None;
        // Helper volumes are hidden while any paint tool is active, and the face highlight and
        // hover are cleared so they do not cover the overlay.
        models.SetHideHelperVolumes(on);
        if (on) { faceHighlight.Visibility = Visibility.Collapsed; SetHover(null); }
        UpdateGizmoSuppression();
        ReloadPaint();                                 // show/clear every object's paint overlay for the brush
        if (PaintTool == RALRAVIK.Viewer.Scene.PaintTool.None && brushCursor != null) brushCursor.Visibility = Visibility.Collapsed;
    }

    private void UpdateGizmoSuppression()
    {
        // The gizmo is suppressed while lay-on-face, painting, cutting or the layer-height editor
        // is active.
        gizmo.Suppressed = LayOnFaceMode || PaintTool != RALRAVIK.Viewer.Scene.PaintTool.None || cutObject != null
            || LayerHeightObject != null;
        UpdateGizmoPlacement();   // hide the gizmo outright while a face/paint mode is active
    }

    private void ReloadPaint()
    {
        foreach (var v in models.Objects)
            for (int i = 0; i < v.Vols.Count; i++)
                if (PaintTool == RALRAVIK.Viewer.Scene.PaintTool.None || ReferenceEquals(v.Obj, towerObj)) models.SetPaintOverlay(v, i, null, false);
                else { var p = PaintOf(v.Obj, i); if (p != null) RefreshPaintOverlay(p); }
    }

    private SharpDX.Color4 PaintColour(VolumePaint p, byte v)
    {
        // Neutral grey is used for unpainted values and when no extruder colours exist.
        var egg = new HxColor(0.78f, 0.78f, 0.78f, 1);
        switch (PaintChannel)
        {
            case PaintChannel.Mmu:
                var palette = ExtruderColors;
                if (palette.Count == 0) return egg;
                // 0 means "inherit the volume's or object's extruder"; any other value is palette index v-1.
                int index = v == 0 ? (p.Vol.Extruder != 0 ? p.Vol.Extruder : p.Obj.Extruder) : v - 1;
                // The double modulo keeps the index in range even when it is negative: with 4
                // colours, 5 maps to 1 and -1 maps to 3.
                return Conv.C4(palette[(index % palette.Count + palette.Count) % palette.Count]);
            case PaintChannel.Seam: return v == 2 ? new HxColor(.85f,.15f,.60f,1) : v == 1 ? new HxColor(.10f,.75f,.30f,1) : egg;
            default: return v == 2 ? new HxColor(.95f,.20f,.20f,1) : v == 1 ? new HxColor(.15f,.45f,1f,1) : egg;
        }
    }

    /// <summary>Shaded preview colour of a paint value on one volume of an object.</summary>
    public System.Windows.Media.Color PaintDisplayColor(ModelObject o, int volumeIndex, int value, Vec3 worldNormal)
    {
        var p = PaintOf(o, volumeIndex);
        var c = p != null ? PaintColour(p, (byte)value) : new HxColor(0.78f, 0.78f, 0.78f, 1);
        const double Ambient = .68, Key = .5, Spec = .5;
        var light = new Vec3(-0.35, -0.55, 0.76).Normalized();
        // Key + Spec·dot spans 0..1 for unit vectors, so f runs from .68 to 1.0, matching the band
        // shading.
        float f = (float)(Ambient + (1-Ambient) * (Key + Spec * worldNormal.Normalized().Dot(light)));
        return Conv.Wpf(new SharpDX.Color4(c.Red*f, c.Green*f, c.Blue*f, 1));
    }

    private void RefreshPaintOverlay(VolumePaint p)
    {
        var v = models.Get(p.Obj.Id); if (v == null) return;
        // The overlay is built for the channel currently displayed, with colours from PaintColour.
        var (pos, col, owners) = p.BuildOverlay(ChannelKey(PaintChannel), v0 => PaintColour(p,v0));
        var g = new MeshGeometry3D { Positions = new Vector3Collection(pos.Select(Conv.V)), Colors = new Color4Collection(col),
            TriangleIndices = new IntCollection(Enumerable.Range(0, pos.Count)), Normals = new Vector3Collection(Enumerable.Repeat(SharpDX.Vector3.UnitZ, pos.Count)) };
        models.SetPaintOverlay(v, p.VolumeIndex, g, false, owners.ToArray());
    }

    /// <summary>Test hook: how many overlay triangles a volume currently carries. (0 = gone.)</summary>
    public int PaintOverlayTriangles(ModelObject o, int vi)
    {
        var v = models.Get(o.Id);
        // Each overlay triangle uses three unshared positions, so the position count divided by 3
        // is the triangle count.
        return v is { } && vi < v.Vols.Count && v.Vols[vi].Paint?.Geometry is MeshGeometry3D m ? m.Positions!.Count / 3 : 0;
    }

    public IReadOnlyDictionary<int,string> GetFinePaint(ModelObject o, int volumeIndex, PaintChannel channel)
        => PaintOf(o, volumeIndex)?.SideTable(ChannelKey(channel)) ?? new Dictionary<int,string>();

    public void SetFinePaint(ModelObject o, int volumeIndex, PaintChannel channel, IReadOnlyDictionary<int,string> table)
    {
        var p = PaintOf(o, volumeIndex); if (p == null) return;
        // Removing the channel first makes the loaded table replace existing paint instead of
        // merging with it.
        p.Channels.Remove(ChannelKey(channel));
        p.LoadSideTable(ChannelKey(channel), table);
        p.Commit(ChannelKey(channel));
        if (PaintTool != RALRAVIK.Viewer.Scene.PaintTool.None && channel == PaintChannel) RefreshPaintOverlay(p);
    }

    public void ClearPaint(ModelObject o, PaintChannel channel)
    {
        for (int vi = 0; vi < o.Volumes.Count; vi++)
        {
            var p = PaintOf(o, vi); if (p == null) continue;
            // Each volume gets its own before and after snapshots and events, so clearing an
            // object with several volumes raises one StrokeCompleted per paintable volume, tagged
            // with PaintTool.None.
            var before = CapturePaint(o, vi, channel)!;
            string k = ChannelKey(channel); var ch = p.Channel(k);
            // The channel's arrays are zeroed in place before the commit.
            Array.Clear(ch.Flat); Array.Clear(ch.Trees);
            p.Commit(k);
            if (PaintTool != RALRAVIK.Viewer.Scene.PaintTool.None && channel == PaintChannel) RefreshPaintOverlay(p);
            PaintChanged?.Invoke(this, new PaintChangedEventArgs(o, vi, k, ch.Flat.Length));
            StrokeCompleted?.Invoke(this, new PaintStrokeEventArgs(before, CapturePaint(o,vi,channel)!, PaintTool.None));
        }
    }

    // Painting one object per drag keeps the recorded before-state unambiguous.
    private bool PaintDown(Point p, bool erase)
    {
        var r = Pick(p, requireMesh: true);
        // Returns false, painting nothing, when the pick misses, hits the tower, has no triangle,
        // or lands on a non-paintable volume.
        if (r.Object == null || ReferenceEquals(r.Object, towerObj) || r.TriangleIndex < 0 || PaintOf(r.Object, r.VolumeIndex) is not { } vp) return false;
        // Erasing writes 0, and other values are clamped to a byte.
        byte v = erase ? (byte)0 : (byte)Math.Clamp(PaintValue, 0, 255);
        string key = ChannelKey(PaintChannel);
        var before = CapturePaint(vp.Obj, vp.VolumeIndex, PaintChannel)!;
        // A brush dab only starts a stroke: it keeps the before snapshot and the stroke state, and
        // commits or raises no events here.
        if (PaintTool == RALRAVIK.Viewer.Scene.PaintTool.Brush)
        {
            strokeBefore = before;
            var (_, screenDir) = RayPart(p);
            int changed = vp.Brush(key, v, r.Point, BrushRadius, BrushShape, screenDir, 6);
            stroke = (vp, r.Point, changed);
            RefreshPaintOverlay(vp);          // the first dab shows the tool is operating, never a silent no-op
        }
        else
        {
            // A fill is complete on the click, so it commits, redraws and raises both events at
            // once.
            int changed = vp.Fill(key, v, r.TriangleIndex, PaintTool, SmartFillAngle);
            vp.Commit(key); RefreshPaintOverlay(vp);
            PaintChanged?.Invoke(this, new PaintChangedEventArgs(vp.Obj, vp.VolumeIndex, key, changed));
            StrokeCompleted?.Invoke(this, new PaintStrokeEventArgs(before, CapturePaint(vp.Obj,vp.VolumeIndex,PaintChannel)!, PaintTool));
        }
        return true;
    }
}
