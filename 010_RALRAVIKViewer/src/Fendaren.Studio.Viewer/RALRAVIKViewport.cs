/*
 * Routes mouse and keyboard input on the 3D viewport into selection, hover, face picking, cutting,
 * painting and gizmo drags. A left press is checked in a fixed order: cut handles, then painting,
 * then gizmo handles, then lay-on-face. On release and move, an active gizmo drag, cut drag or
 * paint stroke gets the event before anything else. Press position, time and button are stored on
 * every press, so release handlers treat only a short, nearly still press as a click. Gizmo drags
 * record the selection's start transforms and the pick-ray value that later move events are
 * measured from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using HelixToolkit.SharpDX.Core;
using HelixToolkit.Wpf.SharpDX;
using SharpDX;
using RALRAVIK.Contracts;
using RALRAVIK.Viewer.Scene;
using RALRAVIK.Viewer.Rendering;
using RALRAVIK.Viewer.Internal;
using M3D = System.Windows.Media.Media3D;
using Wpf = System.Windows.Media;
using Cam = HelixToolkit.Wpf.SharpDX;
using Point = System.Windows.Point;

namespace RALRAVIK.Viewer;

/// <summary>Reusable 3D viewport control (HelixToolkit.SharpDX).</summary>
public sealed partial class RALRAVIKViewport
{
    // ========================== 输入与工具模式 ==========================

    private void HookInput()
    {
        // Left press uses a preview handler so it can mark the press handled before the viewport's
        // own camera handling sees it.
        vp.PreviewMouseLeftButtonDown += OnPreviewLeftDown;
        // Right press only records position, time and button, which OnRightUp uses to tell a click
        // from a drag.
        vp.PreviewMouseRightButtonDown += (_, e) => { downPos = e.GetPosition(vp); downTime = DateTime.UtcNow; downButton = MouseButton.Right; };
        // handledEventsToo makes releases reach OnLeftUp even when another handler marked them
        // handled, so drags still end and capture is still released.
        vp.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnLeftUp), handledEventsToo: true);
        vp.AddHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(OnRightUp), handledEventsToo: true);
        vp.PreviewMouseMove += OnPreviewMove;
        // Leaving the viewport clears both model hover and gizmo handle hover.
        vp.MouseLeave += (_, _) => { SetHover(null); gizmo.Hover(null); };
        // Keys are handled on this control, which is why OnPreviewLeftDown takes focus.
        PreviewKeyDown += OnKey;
    }

    // HelixToolkit 的 MouseDown3D 事件不保证在 Focus/Keyboard 事件之前派发，
    // 而空白处点击不是 Interactive 元素、不会自动拿走键盘焦点。这里必须显式 Focus，
    // 否则点击视口（含空白处取消选择）后键盘不会直达本控件。
    private void OnPreviewLeftDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        downPos = e.GetPosition(vp);
        downTime = DateTime.UtcNow;
        downButton = MouseButton.Left;
        // 按住 Shift 时不拦截，交由视口自身处理
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        // 切削中：优先拖切削刀柄/底座
        if (cutObject != null && CutDown(downPos))
        {
            // Capture keeps move and release events coming to the viewport while the cut handle is
            // dragged past its edge.
            vp.CaptureMouse();
            e.Handled = true;
            return;
        }
        // 绘制模式：优先响应笔划，不让 HelixToolkit 拖镜头
        if (PaintTool != PaintTool.None && PaintDown(downPos, Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
        {
            // PaintDown can accept a press without starting a stroke, so capture is taken only
            // when a stroke exists; the press is still marked handled so the camera does not move.
            if (stroke != null) vp.CaptureMouse();
            e.Handled = true;
            return;
        }
        // 先检查是否按在陀螺手柄上
        if (gizmo.Visible)
        {
            var gh = HitGizmo(downPos);
            // A handle starts a drag only when something is selected, because StartDrag builds its
            // state from the selection.
            if (gh != null && gh.Tag is GizmoHandle handle && selection.Count > 0)
            {
                StartDrag(handle, downPos);
                vp.CaptureMouse();
                e.Handled = true;
                return;
            }
        }
        // Layon-face 模式：左键附在拾取面上
        if (LayOnFaceMode)
        {
            var pick = Pick(downPos, true);
            if (pick.Object != null && pick.TriangleIndex >= 0)
            {
                // The hit volume's coplanar region is the connected set of same-plane triangles
                // around the hit triangle.
                var vis = models.Get(pick.Object.Id).Vols[pick.VolumeIndex];
                var region = ModelLayer.CoplanarRegion(vis, pick.TriangleIndex);
                var fpe = new FacePickedEventArgs(pick, region);
                FacePicked?.Invoke(this, fpe);
                // A FacePicked handler can set Handled to stop the automatic LayOnFace call with
                // the picked normal.
                if (!fpe.Handled && LayOnFaceAutoApply) LayOnFace(pick.Object, pick.Normal);
                faceHighlight.Visibility = Visibility.Collapsed;
                // Only a triangle hit consumes the press; clicking empty space in this mode still
                // reaches the viewport.
                e.Handled = true;
            }
        }
    }

    private MeshGeometryModel3D? HitGizmo(Point p)
    {
        IList<HitTestResult> hits;
        // A FindHits failure counts as no gizmo hit.
        try { hits = vp.FindHits(p); } catch { return null; }
        // Hits that are not handles are skipped, so a model in front of a handle does not block
        // it.
        foreach (var h in hits)
            if (h.ModelHit is MeshGeometryModel3D gm && gm.Tag is GizmoHandle) return gm;
        return null;
    }

    private void OnLeftUp(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(vp);
        // Each active operation is ended in this order, releasing the capture taken on press.
        if (drag != null) { EndDrag(); vp.ReleaseMouseCapture(); e.Handled = true; return; }
        if (cutDrag != null) { CutUp(p); vp.ReleaseMouseCapture(); e.Handled = true; return; }
        if (stroke != null) { PaintUp(); vp.ReleaseMouseCapture(); e.Handled = true; return; }
        // While painting or cutting, a plain click never changes the selection.
        if (PaintTool != PaintTool.None || cutObject != null) return;
        // A release 3 px from the press after 200 ms counts as a click; 5 px away or after 700 ms
        // it counts as a drag, such as a camera orbit, and is ignored.
        if (downButton != MouseButton.Left || (p - downPos).Length > 4 ||
            (DateTime.UtcNow - downTime).TotalMilliseconds > 600) return;   // 视为拖拽，非点击
        if (LayOnFaceMode) return;                     // layon 模式由 OnPreviewLeftDown 处理
        // Picked is raised before the selection changes.
        var pick = Pick(p);
        Picked?.Invoke(this, new PickedEventArgs(pick, MouseButton.Left));
        bool multi = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (pick.Object != null)
        {
            // Ctrl toggles the picked object and a plain click replaces the selection. A click on
            // empty space clears the selection unless Ctrl is held.
            if (multi) Toggle(pick.Object);
            else Select(new[] { pick.Object });
        }
        else if (!multi && selection.Count > 0)
        {
            ClearSelection();
        }
    }

    private void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(vp);
        // Uses the same 4 px and 600 ms limits; a right click only raises Picked and never changes
        // the selection.
        if ((p - downPos).Length > 4 || (DateTime.UtcNow - downTime).TotalMilliseconds > 600) return;
        Picked?.Invoke(this, new PickedEventArgs(Pick(p), MouseButton.Right));
    }

    private void OnPreviewMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(vp);
        // Active operations consume moves before any hover logic runs.
        if (drag != null) { UpdateDrag(p); e.Handled = true; return; }
        if (cutDrag != null) { CutMove(p, false); e.Handled = true; return; }
        if (stroke != null) { PaintMove(p, Keyboard.Modifiers.HasFlag(ModifierKeys.Control)); e.Handled = true; return; }
        // 按下鼠标键时让 FPS 摄影机独占，不做 hover 高亮（否则镜头旋转途中会闪烁描边）
        if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed) return;
        // Moves within 30 ms of the last hover update are dropped, capping hover picking at about
        // 33 per second.
        if ((DateTime.UtcNow - lastHover).TotalMilliseconds < 30) return;   // 节流：约 33 Hz
        lastHover = DateTime.UtcNow;
        // 悬停在陀螺手柄上时清除模型 hover
        if (gizmo.Visible)
        {
            var gizmoHit = HitGizmo(p);
            // Passing null when no handle is hit clears the gizmo highlight.
            gizmo.Hover(gizmoHit);
            if (gizmoHit != null) { SetHover(null); return; }
        }
        // 绘制模式：悬停由绘制模块处理
        if (PaintTool != PaintTool.None)
        {
            PaintHover(p);
            return;
        }
        var pick = Pick(p);
        // A miss passes null, which clears the model hover.
        SetHover(pick.Object);
        if (LayOnFaceMode) ShowFaceHighlight(pick);
    }

    private void SetHover(ModelObject? o)
    {
        // Returning early avoids rebuilding materials on every move over the same object.
        if (ReferenceEquals(hovered, o)) return;
        // Only the old and new hovered objects get material updates; an object that models.Get no
        // longer finds is skipped.
        if (hovered is not null) { var ov = models.Get(hovered.Id); if (ov != null) { ov.Hover = false; models.UpdateMaterials(ov); } }
        hovered = o;
        if (o is not null) { var ov = models.Get(o.Id); if (ov != null) { ov.Hover = true; models.UpdateMaterials(ov); } }
        // A null cursor falls back to the inherited cursor.
        Cursor = o is not null ? Cursors.Hand : null;
    }

    // ---- 光标平铺高亮：只显示连续共面区域，不画整个体积 ----
    private void ShowFaceHighlight(PickResult pick)
    {
        if (pick.Object is null || pick.TriangleIndex < 0)
        {
            faceHighlight.Visibility = Visibility.Collapsed;
            // Resetting the cached key makes the next valid pick redraw.
            lastFace = (Guid.Empty, -1, -1);
            return;
        }
        var k = (pick.Object.Id, pick.VolumeIndex, pick.TriangleIndex);
        // The same triangle already shown needs no rebuild.
        if (k == lastFace && faceHighlight.Visibility == Visibility.Visible) return;
        var vis = models.Get(pick.Object.Id).Vols[pick.VolumeIndex];
        var region = ModelLayer.CoplanarRegion(vis, pick.TriangleIndex);
        // Moving onto another triangle of the same region keeps the current mesh. lastFace stays
        // on the originally drawn triangle, which the new region still contains.
        if (lastFace.Item1 == k.Id && lastFace.Item2 == k.VolumeIndex && region.Contains(lastFace.Item3)
            && faceHighlight.Visibility == Visibility.Visible) return;
        lastFace = k;
        var mesh = vis.Vol.Mesh;
        // All triangles in the region are coplanar, so all of them are offset by the picked
        // triangle's normal scaled to 0.05.
        var normal = Conv.V(mesh.Normal(pick.TriangleIndex)) * 0.05f;  // 沿法向微抬，避免 Z-fighting
        var pos = new Vector3Collection();
        var idx = new IntCollection();
        var nrm = new Vector3Collection();
        // Triangles are unrolled so each corner gets its own vertex and the indices simply count
        // up; a two-triangle region yields six positions indexed 0 to 5.
        foreach (int t in region)
        {
            var (a, b, c) = mesh.Triangles[t];
            foreach (int v in new[] { a, b, c })
            {
                idx.Add(pos.Count);
                pos.Add(Conv.V(mesh.Vertices[v]) + normal);
                nrm.Add(Vector3.Normalize(normal));
            }
        }
        faceHighlight.Geometry = new MeshGeometry3D { Positions = pos, TriangleIndices = idx, Normals = nrm };
        // The mesh is built in volume-local coordinates, so the object and volume transforms are
        // combined to place it.
        faceHighlight.Transform = Conv.ToWpf(pick.Object.Transform * vis.Vol.Transform);  // 体积局部→变换前世界
        faceHighlight.Visibility = Visibility.Visible;
    }

    // ----------------------------- 键盘 -----------------------------

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keystrokes typed into text boxes must not trigger viewport shortcuts.
        if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.M: GizmoMode = GizmoMode.Move; break;
            case Key.R: GizmoMode = GizmoMode.Rotate; break;
            // Ctrl+S and Ctrl+L return unhandled, so the key keeps routing to other handlers.
            case Key.S: if (ctrl) return; GizmoMode = GizmoMode.Scale; break;
            case Key.L: if (ctrl) return; GizmoSpace = GizmoSpace == GizmoSpace.World ? GizmoSpace.Local : GizmoSpace.World; break;
            case Key.F: LayOnFaceMode = !LayOnFaceMode; break;
            case Key.Z: ZoomToFit(selection.Count > 0); break;
            case Key.B: DropToBed(null); break;
            case Key.D0: case Key.NumPad0: SetCameraView(CameraView.Iso); break;
            case Key.D1: case Key.NumPad1: SetCameraView(CameraView.Top); break;
            case Key.D2: case Key.NumPad2: SetCameraView(CameraView.Bottom); break;
            case Key.D3: case Key.NumPad3: SetCameraView(CameraView.Front); break;
            case Key.D4: case Key.NumPad4: SetCameraView(CameraView.Back); break;
            case Key.D5: case Key.NumPad5: SetCameraView(CameraView.Left); break;
            case Key.D6: case Key.NumPad6: SetCameraView(CameraView.Right); break;
            // Only Ctrl+A selects all objects; a plain A does nothing here.
            case Key.A: if (!ctrl) return; Select(models.Objects.Select(o => o.Obj)); break;
            // C starts a cut on the most recently selected object, unless Ctrl is held, nothing is
            // selected or a cut is already running.
            case Key.C: if (ctrl || selection.Count <= 0 || cutObject != null) return; StartCut(selection[^1]); break;
            // Up raises the upper layer, capped at LayerCount - 1; Down lowers it but never below
            // LayerLow.
            case Key.Up: if (LayerCount <= 0) return; LayerHigh = Math.Min(LayerCount - 1, LayerHigh + 1); break;
            case Key.Down: if (LayerCount <= 0) return; LayerHigh = Math.Max(LayerLow, LayerHigh - 1); break;
            case Key.Space:
                if (simData == null) return;
                if (IsSimulationPlaying) PauseSimulation();
                else PlaySimulation();
                break;
            // MoveLimit -1 means no limit. From -1, Left starts at MoveCount, so with 100 moves it
            // gives 99, and it never goes below 0.
            case Key.Left: if (LayerCount <= 0) return; MoveLimit = Math.Max(0, (MoveLimit < 0 ? MoveCount : MoveLimit) - 1); break;
            // With 100 moves, 98 steps to 99, and 99 wraps to -1 because 100 >= 100; -1 stays -1.
            case Key.Right: if (LayerCount <= 0) return; MoveLimit = (MoveLimit < 0 || MoveLimit + 1 >= MoveCount) ? -1 : MoveLimit + 1; break;
            case Key.Escape:
                // Escape undoes one state per press, in this order: cut, paint tool, layer height
                // editor, lay-on-face, then selection.
                if (cutObject != null) CancelCut();
                else if (PaintTool != PaintTool.None) PaintTool = PaintTool.None;
                else if (heightObject != null) CloseLayerHeightEditor();
                else if (LayOnFaceMode) LayOnFaceMode = false;
                else ClearSelection();
                break;
            case Key.Enter: if (cutObject == null) return; ConfirmCut(); break;
            // Unlisted keys return without being marked handled.
            default: return;
        }
        e.Handled = true;
    }

    private static Vec3 LocalCenter(ModelObject o)
    {   // 对象局部坐标下模型体积的包围盒中心
        // Only Model volumes count, and their vertices are moved into object-local space by each
        // volume's transform; with none, the center is zero.
        var localBox = BBox3.Empty;
        foreach (var v in o.Volumes.Where(v => v.Kind == VolumeKind.Model))
            foreach (var p in v.Mesh.Vertices) localBox = localBox.Include(v.Transform.Apply(p));
        return localBox.IsEmpty ? Vec3.Zero : localBox.Center;
    }

    // ======================= 验证用：直接驱动 gizmo（不依赖鼠标 API）=======================
    internal void TestDrag(GizmoMode op, int axis, Point from, Point to, int steps = 10)
    {
        // With ten steps from (0,0) to (100,0), updates arrive at x = 10, 20, … 100 before the
        // drag ends.
        StartDrag(new GizmoHandle(op, axis), from);
        for (int i = 1; i <= steps; i++) UpdateDrag(from + (to - from) * (i / (double)steps));
        EndDrag();
    }
    internal void TestHover(Point p)
    {
        if (gizmo.Visible)
        {
            var g = HitGizmo(p);
            gizmo.Hover(g);
            if (g != null) { SetHover(null); return; }
        }
        var pick = Pick(p);
        SetHover(pick.Object);
        if (LayOnFaceMode) ShowFaceHighlight(pick);
    }
    internal bool FaceHighlightVisible => faceHighlight.Visibility == Visibility.Visible;
    internal Vec3 GizmoCenter => gizmo.Center;

    // ----------------------------- 陀螺 -----------------------------

    private void UpdateGizmoPlacement() => UpdateGizmoPlacement(null);

    private void UpdateGizmoPlacement(Vec3? at)
    {
        var bounds = SelectionBounds();
        // The gizmo is hidden with no selection, empty bounds, mode None or models hidden.
        bool show = selection.Count > 0 && !bounds.IsEmpty && GizmoMode != GizmoMode.None && ShowModels;
        gizmo.Visible = show;
        if (!show) return;
        // During a drag the center stays at the gizmo's current center instead of following the
        // changing bounds.
        var center = at ?? (drag != null ? gizmo.Center : bounds.Center);
        Vec3[]? axes = GizmoSpace == GizmoSpace.Local && selection.Count > 0
            ? Gizmo.LocalAxes(selection[^1].Transform)
            : null;
        double size;
        // Size is the visible view extent at the center: the ortho width, or 2·d·tan(fov/2); at d
        // = 200 and fov 40 that is 2·200·tan 20° ≈ 145.6.
        if (vp.Camera is Cam.OrthographicCamera ortho)
        {
            size = ortho.Width;
        }
        else
        {
            // If the camera is not of the expected type, the eye falls back to (0,0,500) and the
            // field of view to 40.
            var eye = vp.Camera is Cam.ProjectionCamera pc ? Conv.V(pc.Position) : new Vec3(0, 0, 500);
            double fov = (vp.Camera as Cam.PerspectiveCamera)?.FieldOfView ?? 40;
            size = 2 * Vec3.Distance(eye, WorldOfPart(center)) * Math.Tan(fov * Math.PI / 360);
        }
        // During a drag, the axes captured at drag start are used.
        gizmo.Place(center, size, 0.14, drag?.Axes ?? axes);
    }

    // 屏幕点 → 零件坐标系下的射线
    private (Vec3 Origin, Vec3 Dir) RayPart(Point p)
    {
        // The unprojected ray is in world space; the inverse part-frame matrix moves it into part
        // coordinates, unless that matrix is identity or has no inverse.
        var ray = vp.UnProject(p);
        var origin = Conv.V(ray.Position);
        var dir = Conv.V(ray.Direction);
        if (partFrame.Transform is M3D.MatrixTransform3D mt && !mt.Matrix.IsIdentity && mt.Matrix.HasInverse)
        {
            var inv = mt.Matrix;
            inv.Invert();
            origin = Conv.V(inv.Transform(Conv.P(origin)));
            // The direction is converted as a vector, so translation does not apply, and it is
            // renormalized because the matrix may scale.
            var d = inv.Transform(Conv.D(dir));
            dir = new Vec3(d.X, d.Y, d.Z);
        }
        return (origin, dir.Normalized());
    }

    private void StartDrag(GizmoHandle h, Point p)
    {
        var center = SelectionBounds().Center;
        var (origin, dir) = RayPart(p);
        bool local = GizmoSpace == GizmoSpace.Local && selection.Count > 0;
        var axes = local ? Gizmo.LocalAxes(selection[^1].Transform) : Gizmo.Axes;
        // Transforms are cloned, so later changes to the objects leave the saved start pose
        // intact.
        var state = new DragState
        {
            Handle = h,
            Center = center,
            Objects = selection.Select(x => (x, x.Transform.Clone())).ToList(),
            StartMouse = p,
            CenterScreen = vp.Project(Conv.P(WorldOfPart(center))),
            Axes = axes,
            Local = local,
        };
        // Handle axes 0 to 2 are single axes; 4 and above are planes whose normal is axis Axis -
        // 4. Index 3 records no ray value.
        if (h.Axis >= 4)
        {
            // If the ray misses the plane, the start point falls back to the center.
            state.StartPlanePoint = Gizmo.PlanePoint(center, axes[h.Axis - 4], origin, dir) ?? center;
        }
        else if (h.Axis < 3)
        {
            var axis = axes[h.Axis];
            if (h.Op == GizmoMode.Rotate)
            {
                // The rotation reference points from the center to where the ray meets the plane
                // normal to the axis. On a miss, or a hit at the center, it uses the next axis, so
                // axis 2 falls back to axis 0.
                var hit = Gizmo.PlanePoint(center, axis, origin, dir);
                state.StartRef = hit is Vec3 q && (q - center).Length > 1e-6
                    ? q - center
                    : axes[(h.Axis + 1) % 3];
            }
            else
            {
                state.StartParam = Gizmo.AxisParam(center, axis, origin, dir);
            }
        }
        // drag is set last, so move and release handlers treat events as a drag only once the
        // state is complete.
        drag = state;
    }
}
