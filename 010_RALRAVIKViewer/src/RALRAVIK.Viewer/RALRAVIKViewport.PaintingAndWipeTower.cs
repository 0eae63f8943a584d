using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Engine;
using RALRAVIK.Viewer.Internal;
using RALRAVIK.Viewer.Rendering;
using RALRAVIK.Viewer.Scene;
using SDX = SharpDX;

namespace RALRAVIK.Viewer;

/// <summary>Surface painting (brush strokes, brush cursor) and the wipe tower.</summary>
public sealed partial class RALRAVIKViewport
{
    /// <summary>One circular brush stroke — the pointer-drag flow and TestPaint both go through this.</summary>
    private void PaintMove(Point p, bool erase)
    {
        // Does nothing unless a stroke is in progress.
        if (stroke is not { } s) return;
        var hit = Pick(p, ignorePlane: true);
        // A hit on another object or volume paints nothing and leaves LastWorld unchanged, so the
        // stroke resumes from its last hit.
        if (!ReferenceEquals(hit.Object, s.Obj.Obj) || hit.VolumeIndex != s.Obj.VolumeIndex) return;
        byte value = erase ? (byte)0 : (byte)Math.Clamp(PaintValue, 0, 255);
        var dir = RayPart(p).Item2;                       // view direction — flat strokes face the camera
        var n = Vec3.Distance(s.LastWorld, hit.Point);
        // Stamps lie at most half a radius apart so consecutive ones overlap. For radius 3 and a 4
        // mm move, spacing is 1.5 and steps is 3. The 0.001 floor keeps a zero radius from
        // dividing by zero.
        double spacing = Math.Max(0.001, BrushRadius / 2);
        int steps = Math.Max(1, (int)Math.Ceiling(n / spacing));
        int stamps = s.Stamps;
        // Starts at 1 because the previous end point was already stamped.
        for (int i = 1; i <= steps; i++)
            stamps += s.Obj.Brush(ChannelKey(PaintChannel), value,
                Vec3.Lerp(s.LastWorld, hit.Point, (double)i / steps),
                BrushRadius, BrushShape, dir);
        stroke = (s.Obj, hit.Point, stamps);
        // Incremental overlay refresh.
        RefreshPaintOverlay(s.Obj);
    }

    private void PaintUp()
    {
        if (stroke is not { } s) return;
        // The stroke is cleared before the events are raised. The stamp count reported is the one
        // stored by the last move.
        stroke = null;
        s.Obj.Commit(ChannelKey(PaintChannel));           // one upload when the stroke ends
        PaintChanged?.Invoke(this, new PaintChangedEventArgs(s.Obj.Obj, s.Obj.VolumeIndex, ChannelKey(PaintChannel), s.Stamps));
        // StrokeCompleted is raised only when a before-snapshot was taken.
        if (strokeBefore is not null)
            StrokeCompleted?.Invoke(this, new PaintStrokeEventArgs(strokeBefore,
                CapturePaint(s.Obj.Obj, s.Obj.VolumeIndex, PaintChannel), PaintTool.Brush));
        strokeBefore = null;
    }

    /// <summary>Brush cursor ring under the pointer (Brush mode, no button held).</summary>
    private void PaintHover(Point p)
    {
        if (PaintTool != PaintTool.Brush) { if (brushCursor is not null) brushCursor.Visibility = Visibility.Collapsed; return; }
        var hit = Pick(p, ignorePlane: true);
        if (brushCursor is null)
        {
            // Created once and not hit-testable, so picking passes through the cursor.
            brushCursor = new MeshGeometryModel3D
            {
                IsHitTestVisible = false, IsTransparent = true, CullMode = SharpDX.Direct3D11.CullMode.None,
                Material = new HelixToolkit.Wpf.SharpDX.PhongMaterial
                { DiffuseColor = new SDX.Color4(1f, 0.85f, 0.2f, 0.35f), EmissiveColor = new SDX.Color4(0.4f, 0.3f, 0f, 1f) },
            };
            partFrame.Children.Add(brushCursor);
        }
        if (hit.Object is null) { brushCursor.Visibility = Visibility.Collapsed; return; }
        var acc = new Rendering.MeshAcc();
        // Identity (model units) geometry; the radius lives in this transform.
        if (BrushShape == BrushShape.Sphere) Rendering.MeshFactory.Sphere(acc, SDX.Vector3.Zero, 1f, 24, 12);
        else Rendering.MeshFactory.Torus(acc, SDX.Vector3.Zero, SDX.Vector3.UnitZ, 1f, 0.05f, 64, 6);
        // The geometry is rebuilt on every hover.
        brushCursor.Geometry = acc.ToMesh();
        var dir = RayPart(p).Item2;
        // Only the flat ring is turned to face the camera, and a sphere needs no orientation.
        var align = BrushShape == BrushShape.Circle ? Conv.ZTo(-dir) : Transform3.Identity;
        // Scale to the radius first, then align, then move to the hit point.
        brushCursor.Transform = Conv.ToWpf(Transform3.Translation(hit.Point) * align
            * Transform3.Scale(new Vec3(BrushRadius, BrushRadius, BrushRadius)));
        brushCursor.Visibility = Visibility.Visible;
    }

    /// <summary>Public driver for automation: synthesises the same events a pointer drag would fire.
    /// Point 1 only (no <paramref name="to"/>) is a single click; supply <paramref name="to"/> for a
    /// press / drag / release interpolated through <paramref name="steps"/> move events — the same path a
    /// real drag takes. Returns false if point 1 missed the paintable.</summary>
    internal bool TestPaint(System.Windows.Point from, System.Windows.Point? to, bool erase = false, int steps = 12)
    {
        if (!PaintDown(from, erase)) return false;
        if (to is { } t)
            for (int i = 1; i <= steps; i++) PaintMove(from + (t - from) * (i / (double)steps), erase);
        PaintUp();
        return true;
    }

    // ------------------------------------------------------------------ wipe tower

    public ModelObject? WipeTowerObject => towerObj;
    public WipeTowerInfo? WipeTower => tower;
    public event EventHandler<WipeTowerInfo?>? WipeTowerChanged;

    /// <summary>Sets the plate's wipe-tower settings. The tower becomes a fixed-colour scene object
    /// added to the user scene. A null value removes it.</summary>
    public void SetWipeTower(WipeTowerInfo? info)
    {
        tower = info;
        // A null removes the tower. RebuildModels then drops it from the scene and the selection.
        if (info is null) towerObj = null;
        else
        {
            var mesh = new TriangleMesh();
            double hw = info.Width / 2, hd = info.Depth / 2;
            // Vertex index = 4·zi + 2·yi + xi, so 0..3 form the base and 4..7 the top.
            foreach (double z in new[] { 0d, info.MaxZ })
                foreach (double y in new[] { -hd, hd })
                    foreach (double x in new[] { -hw, hw })
                        mesh.Vertices.Add(new Vec3(x, y, z));            // 0..7
            int[][] faces =
            {
                new[]{0,2,3,1},new[]{4,5,7,6},new[]{0,1,5,4},new[]{2,6,7,3},new[]{0,4,6,2},new[]{1,3,7,5},
            };
            // Each quad is split into two triangles that share its first corner.
            foreach (var f in faces) { mesh.Triangles.Add((f[0], f[1], f[2])); mesh.Triangles.Add((f[0], f[2], f[3])); }
            // The same object is reused so its Id stays stable for the colour marking and the
            // selection.
            towerObj ??= new ModelObject { Name = "Wipe tower" };
            towerObj.Volumes.Clear();
            towerObj.Volumes.Add(new ModelVolume { Name = "wipe tower", Mesh = mesh });
            towerObj.Transform = Transform3.Translation(new Vec3(info.CenterX, info.CenterY, 0));
        }
        RebuildModels();
    }

    /// <summary>Single rebuild path: the user scene plus the tower, as one scene.</summary>
    private void RebuildModels()
    {
        var all = towerObj is null ? sceneObjects : sceneObjects.Append(towerObj).ToList();
        models.SetScene(all);
        if (towerObj is not null) models.MarkFixedColour(towerObj.Id, Conv.C4(0xB89870, 1f));
        models.SetShadows(ShowShadows);
        models.RefreshAll(InsideEnvelope);
        // Drops selected objects that are no longer in the scene, such as a removed tower.
        selection.RemoveAll(o => !all.Contains(o));
        foreach (var o in selection) { var v = models.Get(o.Id); if (v != null) { v.Selected = true; models.UpdateMaterials(v); } }
    }

    private Transform3 ConstrainTower(ModelObject o, Transform3 t)
    {
        if (!ReferenceEquals(o, towerObj)) return t;
        var p = t.Apply(Vec3.Zero);
        // Only the X/Y position and the rotation about Z are kept. Height, tilt and scale are
        // discarded.
        double rot = Math.Atan2(t.M[4], t.M[0]);
        return Transform3.Translation(new Vec3(p.X, p.Y, 0)) * Transform3.Rotation(Vec3.UnitZ, rot);
    }

    private void TowerMoved()
    {
        if (towerObj is null || tower is null) return;
        var p = towerObj.Transform.Apply(Vec3.Zero);
        // MinX and MinY are the centre less half the size. A centre at 100 with width 20 gives
        // MinX 90.
        tower = tower with { MinX = p.X - tower.Width / 2, MinY = p.Y - tower.Depth / 2 };
        WipeTowerChanged?.Invoke(this, tower);
    }
}
