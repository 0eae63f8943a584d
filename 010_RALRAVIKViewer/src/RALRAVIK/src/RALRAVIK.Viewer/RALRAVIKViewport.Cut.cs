/*
 * Provides an interactive cutting plane for one model object and a per-layer event list for the
 * toolpath preview. StartCut hides the object's volumes and builds a plate, an arrow and two rings
 * that all share one transform. A drag goes through CutDown, CutMove and CutUp: it either slides
 * cutPoint along the normal or rotates cutNormal, then UpdateCutVisuals places the handles again
 * and, on release or at most about every 40 ms, cuts the world mesh again into two coloured
 * previews. ConfirmCut captures the plane and parts, clears state through CancelCut, and only then
 * raises CutRequested. Layer events are kept as (layer, event) pairs, and every change goes
 * through ApplyLayerEvents, which sorts them, works out each layer's colour slot and rebuilds the
 * slider markers.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Controls;
using RALRAVIK.Viewer.Scene;
using SDCullMode = SharpDX.Direct3D11.CullMode;
using SDColor4 = SharpDX.Color4;
using SDMatrix = SharpDX.Matrix;
using SDVector3 = SharpDX.Vector3;
using MeshGeometryModel3D = HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace RALRAVIK.Viewer;

/// <summary>Cutting-plane tool: plane and gizmo handles over the hidden model,
/// plane-coloured part preview, confirmation raised as an event.
/// Layer-change events: colour, pause, tool and custom G-code markers on the layer slider.</summary>
public sealed partial class RALRAVIKViewport
{
    public void StartCut(RALRAVIK.Contracts.ModelObject obj)
    {
        var visual = models.Get(obj.Id);
        if (visual == null) { return; }
        // Any earlier cut is cleared first, with its materials restored, so only one cut is active
        // at a time.
        CancelCut();
        cutObject = obj;
        // cutRoot is reused from one cut to the next, and this guard keeps it from being added to
        // partFrame twice.
        if (!partFrame.Children.Contains(cutRoot)) { partFrame.Children.Add(cutRoot); }
        var box = visual.WorldBounds;
        // Empty bounds fall back to the origin and a handle size of 50. Otherwise the handles
        // scale with the bounds diagonal, so a 30×40×0 box gives a size of 50.
        cutPoint = box.IsEmpty ? Vec3.Zero : box.Center;
        cutNormal = Vec3.UnitZ;
        foreach (var v in visual.Vols) { v.Model.Visibility = Visibility.Collapsed; }
        BuildCutHandles(box.IsEmpty ? 50 : box.Size.Length);
        UpdateGizmoSuppression();
        UpdateCutVisuals(true);
    }

    public void SetCutPlane(Vec3 point, Vec3 normal)
    {
        // The normal is normalised so that moves along it and the cut measure true distances.
        cutPoint = point; cutNormal = normal.Normalized();
        UpdateCutVisuals(true);
    }

    public void CancelCut()
    {
        if (cutObject != null && models.Get(cutObject.Id) is { } visual)
        {
            models.UpdateMaterials(visual);
        }
        cutObject = null; cutResult = null; cutDrag = null;
        cutRoot.Children.Clear(); cutHandles.Clear();
        cutAbove = cutBelow = cutPlane = null;
        UpdateGizmoSuppression();
    }

    public void ConfirmCut()
    {
        if (cutObject == null) { return; }
        UpdateCutVisuals(true);
        // The arguments are built before CancelCut runs, because CancelCut nulls cutObject and
        // cutResult.
        var e = new CutEventArgs(cutObject, cutPoint, cutNormal, cutResult?.Above, cutResult?.Below);
        CancelCut();
        CutRequested?.Invoke(this, e);
    }

    /// <summary>
    /// The emissive colour is 40% of the diffuse colour, so the handles stay visible even where
    /// they are unlit.
    /// </summary>
    private static PhongMaterial M(uint rgb) => new()
    {
        DiffuseColor = Internal.Conv.C4(rgb, 1f), EmissiveColor = Internal.Conv.C4(rgb, 1f) * 0.4f,
    };

    private void BuildCutHandles(double size)
    {
        cutRoot.Children.Clear(); cutHandles.Clear();
        var s = (float)size;
        // the translate plate
        var plate = new Rendering.MeshAcc();
        // The plate is 0.75 of the size on each side and 0.05 thick, centred on the local origin
        // that UpdateCutVisuals later moves to cutPoint.
        Rendering.MeshFactory.Box(plate, SDVector3.Zero, new SDVector3(s * 0.75f, s * 0.75f, 0.05f));
        cutPlane = new MeshGeometryModel3D
        {
            Geometry = plate.ToMesh(),
            IsTransparent = true, CullMode = SDCullMode.None,
            Tag = new CutTag(CutHandle.Plane),
            Material = new PhongMaterial
            {
                DiffuseColor = new global::SharpDX.Color4(0.3f, 0.65f, 1f, 0.28f),
                EmissiveColor = new global::SharpDX.Color4(0.05f, 0.15f, 0.3f, 1f),
            },
        };
        // normal arrow from the origin
        var arrow = new Rendering.MeshAcc();
        Rendering.MeshFactory.Arrow(arrow, SDVector3.Zero, SDVector3.UnitZ, s * 0.35f, s * 0.008f, s * 0.025f, s * 0.07f);
        var ringU = new Rendering.MeshAcc(); // ring about X
        Rendering.MeshFactory.Torus(ringU, SDVector3.Zero, SDVector3.UnitX, s * 0.42f, s * 0.008f, 96, 8);
        var ringV = new Rendering.MeshAcc(); // ring about Y
        Rendering.MeshFactory.Torus(ringV, SDVector3.Zero, SDVector3.UnitY, s * 0.42f, s * 0.008f, 96, 8);
        // Each tuple gives the handle mesh, the handle id stored in Tag for HitCut, and an RGB
        // colour.
        foreach (var (acc, h, col) in new[]
        {
            (arrow, CutHandle.Arrow, 0x1E88E5u),
            (ringU, CutHandle.TiltU, 0xE53935u),
            (ringV, CutHandle.TiltV, 0x43A047u),
        })
        {
            var m = new MeshGeometryModel3D
            {
                Geometry = acc.ToMesh(),
                Material = M(col), Tag = new CutTag(h), CullMode = SDCullMode.None,
            };
            cutHandles.Add(m); cutRoot.Children.Add(m);
        }
        cutRoot.Children.Add(cutPlane);
    }

    private (Vec3 U, Vec3 V) CutAxes()
    {
        // The seed axis is Z unless the normal is within |z| ≥ 0.95 of Z; in that case X is used
        // so the projection below cannot collapse to zero. Subtracting the normal component gives
        // u, and n × u gives v. For a normal of (0,0,1), u = (1,0,0) and v = (0,1,0).
        var seed = Math.Abs(cutNormal.Z) < 0.95 ? Vec3.UnitZ : Vec3.UnitX;
        var u = (seed - cutNormal * seed.Dot(cutNormal)).Normalized();
        return (u, cutNormal.Cross(u));
    }

    private void UpdateCutVisuals(bool recompute)
    {
        if (cutObject == null) { return; }
        var (u, v) = CutAxes();
        // Entries 0/4/8, 1/5/9 and 2/6/10 take u, v and the normal. This maps the local X, Y and Z
        // the handles were built along onto the plane's axes, and the translation to cutPoint is
        // applied on top of that.
        var tr = new Transform3 { M = { [0] = u.X, [4] = u.Y, [8] = u.Z,
            [1] = v.X, [5] = v.Y, [9] = v.Z,
            [2] = cutNormal.X, [6] = cutNormal.Y, [10] = cutNormal.Z } };
        var wt = Internal.Conv.ToWpf(Transform3.Translation(cutPoint) * tr);
        if (cutPlane != null) { cutPlane.Transform = wt; }
        foreach (var h in cutHandles) { h.Transform = wt; }
        if (recompute)
        {
            // The costly step, cutting the whole world mesh, runs only when it is requested.
            // Otherwise just the transforms move and the parts from the last cut stay on screen.
            cutResult = Core.MeshCut.Cut(cutObject.WorldMesh(), cutPoint, cutNormal, true);
            (cutAbove, cutBelow) = (PartModel(cutAbove, cutResult.Above, new global::SharpDX.Color4(0.36f, 0.62f, 0.95f, 1f)),
                                    PartModel(cutBelow, cutResult.Below, new global::SharpDX.Color4(0.95f, 0.62f, 0.25f, 1f)));
        }
        // Only the above part is offset, by CutGap along the normal, so the two halves show a
        // visible gap.
        if (cutAbove != null) { cutAbove.Transform = Internal.Conv.ToWpf(Transform3.Translation(cutNormal * CutGap)); }
        // This event fires on throttled updates as well. In that case the parts it carries come
        // from the last recompute, not from the current plane.
        CutPlaneChanged?.Invoke(this, new CutEventArgs(cutObject, cutPoint, cutNormal, cutResult?.Above, cutResult?.Below));
    }

    private MeshGeometryModel3D PartModel(MeshGeometryModel3D? model, TriangleMesh mesh, global::SharpDX.Color4 colour)
    {
        if (model == null)
        {
            // One model is created per side and inserted at index 0, ahead of the handles. Later
            // calls only replace its geometry and keep the material.
            model = new MeshGeometryModel3D { IsHitTestVisible = false, CullMode = SDCullMode.Back, // genuine FLAT facets
                Material = new PhongMaterial { DiffuseColor = colour,
                    AmbientColor = colour * 0.3f, SpecularColor = new global::SharpDX.Color4(0.2f,0.2f,0.2f,1f),
                    SpecularShininess = 30f, EnableFlatShading = true } };
            cutRoot.Children.Insert(0, model);
        }
        var g = new MeshGeometry3D
        {
            Positions = new Vector3Collection(mesh.Vertices.Select(Internal.Conv.V)),
            TriangleIndices = new IntCollection(mesh.Triangles.Count * 3),
        };
        foreach (var (a, b, c) in mesh.Triangles) { g.TriangleIndices.Add(a); g.TriangleIndices.Add(b); g.TriangleIndices.Add(c); }
        var normals = new global::SharpDX.Vector3[g.Positions.Count];
        foreach (var (a, b, c) in mesh.Triangles)
        {
            // The cross product is left unnormalised, so larger triangles weigh more in each
            // vertex normal. Vertices whose sum is zero get UnitZ.
            var f = global::SharpDX.Vector3.Cross(g.Positions[b] - g.Positions[a], g.Positions[c] - g.Positions[a]);
            normals[a] += f; normals[b] += f; normals[c] += f;
        }
        for (var i = 0; i < normals.Length; i++) { normals[i] = normals[i].LengthSquared() > 0 ? global::SharpDX.Vector3.Normalize(normals[i]) : global::SharpDX.Vector3.UnitZ; }
        g.Normals = new Vector3Collection(normals);
        model.Geometry = g;
        return model;
    }

    private CutHandle? HitCut(WpfPoint p)
    {
        IList<HelixToolkit.SharpDX.Core.HitTestResult> hits;
        // A failing hit test is treated as no hit.
        try { hits = vp.FindHits(p); } catch { return null; }
        // The first pass prefers the arrow and the rings over the plate, so a handle overlapping
        // the plate wins even when the plate is nearer.
        foreach (var h in hits)
            if (h.ModelHit is Element3D { Tag: CutTag { Handle: not CutHandle.Plane } t }) { return t.Handle; }
        foreach (var h in hits)
            if (h.ModelHit is Element3D { Tag: CutTag t }) { return t.Handle; }
        return null;
    }

    private bool CutDown(WpfPoint p)
    {
        if (cutObject == null || HitCut(p) is not { } handle) { return false; }
        var (org, dir) = RayPart(p);
        var (u, v) = CutAxes();
        switch (handle)
        {
            case CutHandle.Arrow or CutHandle.Plane:
                // The drag state stores the handle, the starting point and normal, the starting
                // axis parameter, a grab vector and the rotation axis. CutMove measures everything
                // from these values.
                cutDrag = (handle, cutPoint, cutNormal, Gizmo.AxisParam(cutPoint, cutNormal, org, dir), Vec3.Zero, cutNormal);
                break;
            default: // rings tilt about the OTHER (constant) screen axis
                // The TiltU ring rotates about v and TiltV rotates about u. The grab vector runs
                // from cutPoint to where the ray meets the plane through cutPoint normal to that
                // axis. It falls back to the normal when there is no hit or the hit is at the
                // centre.
                var about = handle == CutHandle.TiltU ? v : u;
                var anchor = Gizmo.PlanePoint(cutPoint, about, org, dir);
                cutDrag = (handle, cutPoint, cutNormal, 0,
                    anchor is Vec3 a && (a - cutPoint).Length > 1e-6 ? a - cutPoint : cutNormal, about);
                break;
        }
        return true;
    }

    private void CutMove(WpfPoint p, bool final)
    {
        // Calls outside a drag do nothing.
        if (cutDrag is not (var handle, var o0, var n0, var p0, var grab, var axis)) { return; }
        var (org, dir) = RayPart(p);
        // Holding Ctrl inverts the snap setting for this move.
        var snap = SnapEnabled ^ Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (handle)
        {
            case CutHandle.Arrow or CutHandle.Plane:
                var pr = Gizmo.AxisParam(o0, n0, org, dir);
                // A NaN parameter, such as from a ray parallel to the axis, skips the move and
                // leaves the plane unchanged.
                if (double.IsNaN(pr) || double.IsNaN(p0)) { return; }
                var move = pr - p0;
                if (snap) { move = Gizmo.Snap(move, MoveSnap); }
                // The move is taken from the drag-start point and normal, so repeated moves do not
                // accumulate error.
                cutPoint = o0 + n0 * move;
                break;
            default:
                // A missing angle counts as 0, which returns the normal to its drag-start value.
                // The angle is in degrees and is converted to radians below.
                var angle = Gizmo.PlaneAngle(o0, axis, org, dir, grab).GetValueOrDefault();
                var a = snap ? Gizmo.Snap(angle, RotateSnap) : angle;
                cutNormal = Transform3.Rotation(axis, a * Math.PI / 180d).ApplyVector(n0).Normalized();
                break;
        }
        // The mesh is cut again only on the final move or when more than 40 ms have passed since
        // the last cut.
        var doRecompute = final || cutThrottle.ElapsedMilliseconds > 40;
        if (doRecompute) { cutThrottle.Restart(); }
        UpdateCutVisuals(doRecompute);
    }

    private void CutUp(WpfPoint p)
    {
        if (cutDrag == null) { return; }
        // The final move forces a recompute, so the preview and the confirmed parts match the
        // released plane.
        CutMove(p, true);
        cutDrag = null;
    }

    internal bool TestCutDrag(WpfPoint from, WpfPoint to, int steps = 10)
    {
        if (!CutDown(from)) { return false; }
        // The drag is interpolated in equal fractions; with steps = 10 it moves by tenths from
        // from to to, all as non-final moves, before CutUp.
        for (var i = 1; i <= steps; i++) { CutMove(from + (to - from) * i / (double)steps, false); }
        CutUp(to);
        return true;
    }

    internal CutHandle? TestHitCut(WpfPoint p) => HitCut(p);

    /// <summary>Raised after <see cref="AddLayerEvent"/>.</summary>
    public event EventHandler<LayerEventArgs>? LayerEventAdded;
    /// <summary>Raised after <see cref="RemoveLayerEvent"/>.</summary>
    public event EventHandler<LayerEventArgs>? LayerEventRemoved;
    /// <summary>Raised with the new full set whenever events change.</summary>
    public event EventHandler<IReadOnlyList<LayerEvent>>? LayerEventsChanged;

    /// <summary>Current events sorted by layer.</summary>
    public IReadOnlyList<LayerEvent> LayerEvents => layerEvents.Select(e => e.Ev).ToList();

    /// <summary>Parallel layer indices of <see cref="LayerEvents"/>.</summary>
    public IReadOnlyList<int> LayerEventLayers => layerEvents.Select(e => e.Layer).ToList();

    /// <summary>Replaces all events; layer indices are resolved from each event's Z.</summary>
    public void SetLayerEvents(IEnumerable<LayerEvent> events)
    {
        layerEvents.Clear();
        foreach (var e in events)
        {
            // Unlike AddLayerEvent, this keeps several events that resolve to the same layer.
            layerEvents.Add((LayerAtZ(e.Z), e));
        }
        ApplyLayerEvents(true);
    }

    /// <summary>
    /// Adds (or replaces on the same layer) an event at <paramref name="layer"/>; unless given, the
    /// extruder is one past the number of colour changes before it.
    /// </summary>
    public LayerEvent AddLayerEvent(int layer, LayerEventKind kind = LayerEventKind.Color, int extruder = -1, string text = "")
    {
        // The Z comes from the preview data when the layer is in range; otherwise the layer index
        // itself is used as Z.
        var z = preview.Data is { } d && layer >= 0 && layer < d.LayerZ.Length ? d.LayerZ[layer] : layer;
        if (extruder < 0)
        {
            // Two colour events below layer 10 give extruder 3.
            extruder = layerEvents.Count(e => e.Ev.Kind == LayerEventKind.Color && e.Layer < layer) + 1;
        }
        if (kind == LayerEventKind.Custom && text.Length == 0)
        {
            text = "; custom G-code";
        }
        var ev = new LayerEvent(z, kind, extruder, text);
        // Any existing event on this layer is replaced.
        layerEvents.RemoveAll(e => e.Layer == layer);
        layerEvents.Add((layer, ev));
        ApplyLayerEvents(true);
        LayerEventAdded?.Invoke(this, new LayerEventArgs(layer, ev));
        return ev;
    }

    /// <summary>Removes the event on <paramref name="layer"/>, if any.</summary>
    public bool RemoveLayerEvent(int layer)
    {
        // The matching events are collected first so the removal events can report each one.
        var removed = layerEvents.Where(e => e.Layer == layer).ToList();
        if (removed.Count == 0)
        {
            return false;
        }
        layerEvents.RemoveAll(e => e.Layer == layer);
        ApplyLayerEvents(true);
        foreach (var e in removed)
        {
            LayerEventRemoved?.Invoke(this, new LayerEventArgs(e.Layer, e.Ev));
        }
        return true;
    }

    private int LayerAtZ(double z)
    {
        var d = preview.Data;
        if (d == null || d.LayerZ.Length == 0)
        {
            // Without preview data, Z is truncated and clamped at 0, so 2.7 becomes layer 2 and -1
            // becomes layer 0.
            return (int)Math.Max(0, z);
        }
        // Returns the first layer whose Z is at or above z, within 1e-6. A Z above every layer
        // returns the last layer.
        for (var i = 0; i < d.LayerZ.Length; i++)
        {
            if (d.LayerZ[i] >= z - 1e-6)
            {
                return i;
            }
        }
        return d.LayerZ.Length - 1;
    }

    /// <summary>Pushes current events to the toolpath's layer-colour mapping and markers.</summary>
    private void ApplyLayerEvents(bool raise)
    {
        // The sort is needed by the two-pointer loop below and by the colour numbering in
        // RefreshMarkers.
        layerEvents.Sort((a, b) => a.Layer.CompareTo(b.Layer));
        var d = preview.Data;
        if (d != null)
        {
            var slots = new int[d.LayerCount];
            var n = 0;
            var j = 0;
            // Each slot counts the colour events at or below that layer. With colour events at
            // layers 3 and 7, layers 0–2 get slot 0, layers 3–6 get slot 1, and layer 7 onward
            // gets slot 2.
            for (var i = 0; i < d.LayerCount; i++)
            {
                while (j < layerEvents.Count && layerEvents[j].Layer <= i)
                {
                    if (layerEvents[j].Ev.Kind == LayerEventKind.Color)
                    {
                        n++;
                    }
                    j++;
                }
                slots[i] = n;
            }
            d.LayerColorSlot = slots;
            // The preview is recoloured and the legend rebuilt only when colour-print mode is
            // showing.
            if (ColorMode == Rendering.PreviewColorMode.ColorPrint)
            {
                preview.SetColorMode(ColorMode, true);
                RebuildLegend();
            }
        }
        RefreshMarkers();
        if (raise)
        {
            LayerEventsChanged?.Invoke(this, LayerEvents);
        }
    }

    private void RefreshMarkers()
    {
        var ex = ExtruderColors;
        var seq = 0;
        var markers = new List<LayerRangeSlider.Marker>();
        foreach (var (layer, e) in layerEvents)
        {
            switch (e.Kind)
            {
                case LayerEventKind.Color:
                    seq++;
                    // The n-th colour event takes palette entry n modulo the palette size,
                    // matching the slot it starts. Slot 0 is the colour before any change.
                    markers.Add(new LayerRangeSlider.Marker(layer, ex.Count > 0 ? ex[seq % ex.Count] : Colors.Orange, "C",
                        $"Colour change before layer {layer + 1} (z {e.Z:0.00})"));
                    break;
                case LayerEventKind.Pause:
                    markers.Add(new LayerRangeSlider.Marker(layer, Color.FromRgb(85, 85, 85), "P",
                        $"Pause before layer {layer + 1}"));
                    break;
                case LayerEventKind.Tool:
                    // The tool marker takes its colour from the extruder number modulo the
                    // palette, and its label shows the extruder number plus one.
                    markers.Add(new LayerRangeSlider.Marker(layer, ex.Count > 0 ? ex[e.Extruder % ex.Count] : Colors.Teal, "T",
                        $"Tool change to {e.Extruder + 1} before layer {layer + 1}"));
                    break;
                default:
                    markers.Add(new LayerRangeSlider.Marker(layer, Color.FromRgb(46, 125, 50), "G",
                        $"Custom G-code before layer {layer + 1}: {e.Text}"));
                    break;
            }
        }
        layerSlider.SetMarkers(markers);
    }
}
