/*
 * Draws a clickable unit cube whose six labelled faces stand for the CameraView values. The cube
 * is viewed through its own orthographic camera, which Sync re-aims along the caller's look and up
 * vectors. Mouse moves swap the face under the pointer to a highlight material. A left click, or
 * ClickAt, hit-tests the 3D faces and raises ViewRequested with the face's view.
 * FaceCenterOnScreen projects a face centre with the same camera, so it is only meaningful after
 * Sync has set the current orientation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;

namespace RALRAVIK.Viewer.Controls;

// Mini 3D view cube for the machine pane. An orthographic camera follows the
// model orbit (Sync); clicking a face requests that view (ViewRequested).
public sealed class MachineViewCube : Viewport3D
{
    /// <summary>
    /// Sits 5 units from the origin looking back at it; Sync rewrites its position, look and up,
    /// while Width stays fixed.
    /// </summary>
    private readonly OrthographicCamera cam;
    /// <summary>
    /// Reverse lookup from a hit mesh to its view, used by FaceAt.
    /// </summary>
    private readonly Dictionary<GeometryModel3D, CameraView> faceView = new();
    /// <summary>
    /// Keyed by view so SetHot can swap a face between its normal and highlight materials, and
    /// FaceCenterOnScreen can read its mesh.
    /// </summary>
    private readonly Dictionary<CameraView, (GeometryModel3D model, DiffuseMaterial normal, DiffuseMaterial hot)> faces = new();
    /// <summary>
    /// The highlighted face, or null when the pointer is over no face.
    /// </summary>
    private CameraView? hot;

    public event EventHandler<CameraView>? ViewRequested;

    public MachineViewCube()
    {
        // The cube spans −0.5 to 0.5, and its body diagonal is about 1.73, so a 1.95-unit view
        // width leaves margin at any orientation.
        cam = new OrthographicCamera { Width = 1.95 };
        cam.Position = new Point3D(0, -5, 0);
        cam.LookDirection = new Vector3D(0, 5, 0);
        cam.UpDirection = new Vector3D(0, 0, 1);

        Width = 110;
        Height = 110;
        Camera = cam;
        ClipToBounds = false;
        Cursor = Cursors.Hand;

        // Geometry built straight in world space (z-up convention, like the
        // model) — no ModelVisual3D transform. A white ambient light lights
        // every face evenly.
        var group = new Model3DGroup();
        group.Children.Add(new AmbientLight(Colors.White));

        (Vector3D normal, Vector3D up, string label, CameraView view)[] defs =
        [
            (new Vector3D(0, -1, 0), new Vector3D(0, 0, 1), "FRONT", CameraView.Front),
            (new Vector3D(0, 1, 0), new Vector3D(0, 0, 1), "BACK", CameraView.Back),
            (new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), "LEFT", CameraView.Left),
            (new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), "RIGHT", CameraView.Right),
            (new Vector3D(0, 0, 1), new Vector3D(0, 1, 0), "TOP", CameraView.Top),
            (new Vector3D(0, 0, -1), new Vector3D(0, -1, 0), "BOTTOM", CameraView.Bottom),
        ];
        foreach (var d in defs)
        {
            var n = d.normal;
            var u0 = d.up;
            // Gives the quad's horizontal edge so the texture reads correctly from outside; for
            // FRONT, (0,0,1) × (0,−1,0) = (1,0,0), which is screen-right for a camera at −Y.
            var right = Vector3D.CrossProduct(u0, n);
            var center = (Point3D)(n * 0.5);
            var g = new MeshGeometry3D();
            g.Positions.Add(center - right * 0.5 - u0 * 0.5);
            g.Positions.Add(center + right * 0.5 - u0 * 0.5);
            g.Positions.Add(center + right * 0.5 + u0 * 0.5);
            g.Positions.Add(center - right * 0.5 + u0 * 0.5);
            // V runs from 1 at the −up edge to 0 at the +up edge, so the bitmap's top row lies
            // along +up and the label appears upright.
            g.TextureCoordinates.Add(new Point(0, 1));
            g.TextureCoordinates.Add(new Point(1, 1));
            g.TextureCoordinates.Add(new Point(1, 0));
            g.TextureCoordinates.Add(new Point(0, 0));
            g.TriangleIndices.Add(0);
            g.TriangleIndices.Add(1);
            g.TriangleIndices.Add(2);
            g.TriangleIndices.Add(0);
            g.TriangleIndices.Add(2);
            g.TriangleIndices.Add(3);

            var normalMat = new DiffuseMaterial(FaceBrush(d.label, Color.FromRgb(0xC9, 0xD1, 0xDA)));
            var hotMat = new DiffuseMaterial(FaceBrush(d.label, Color.FromRgb(0xFF, 0xC2, 0x6B)));
            var model = new GeometryModel3D(g, normalMat);
            group.Children.Add(model);
            faceView[model] = d.view;
            faces[d.view] = (model, normalMat, hotMat);
        }

        Children.Add(new ModelVisual3D { Content = group });

        MouseMove += (_, e) => SetHot(FaceAt(e.GetPosition(this)));
        MouseLeave += (_, _) => SetHot(null);
        MouseLeftButtonDown += (_, e) =>
        {
            if (FaceAt(e.GetPosition(this)) is { } v)
            {
                ViewRequested?.Invoke(this, v);
                // Stops the click from also reaching handlers further up the element tree.
                e.Handled = true;
            }
        };
    }

    // 128px face texture: coloured panel, dark-grey border, centred label.
    private static Brush FaceBrush(string label, Color bg)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(bg), new Pen(new SolidColorBrush(Color.FromRgb(0x5A, 0x63, 0x6E)), 6), new Rect(0, 0, 128, 128));
            // Only "BOTTOM" exceeds five characters, so it alone gets the smaller 22-unit font to
            // fit the 128px panel.
            var ft = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), label.Length > 5 ? 22 : 26, new SolidColorBrush(Color.FromRgb(0x20, 0x26, 0x2E)), 1.0);
            dc.DrawText(ft, new Point((128 - ft.Width) / 2, (128 - ft.Height) / 2));
        }
        var bmp = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return new ImageBrush(bmp);
    }

    private CameraView? FaceAt(Point p)
    {
        CameraView? found = null;
        // Takes the first reported mesh hit that belongs to a cube face and stops there; hits on
        // anything else are passed over.
        VisualTreeHelper.HitTest(this, null, r =>
        {
            if (r is RayMeshGeometry3DHitTestResult rh && rh.ModelHit is GeometryModel3D m && faceView.TryGetValue(m, out var v))
            {
                found = v;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(p));
        return found;
    }

    private void SetHot(CameraView? v)
    {
        // Mouse moves over the same face return here, so materials are only reassigned when the
        // hovered face changes.
        if (hot == v)
            return;
        if (hot is { } prev)
            faces[prev].model.Material = faces[prev].normal;
        hot = v;
        if (v is { } cur)
            faces[cur].model.Material = faces[cur].hot;
    }

    // Drive the cube from the machine camera: same look/up as the model orbit,
    // so the cube always shows the current view.
    public void Sync(Vector3D look, Vector3D up)
    {
        // A near-zero look vector cannot be normalised, so the previous orientation is kept.
        if (look.LengthSquared < 1e-12)
            return;
        look.Normalize();
        // Places the camera 5 units behind the origin, and the length-5 look vector points back at
        // it; up is passed through without orthogonalising.
        cam.Position = (Point3D)(-look * 5);
        cam.LookDirection = look * 5;
        cam.UpDirection = up;
    }

    // Which axis-aligned view a camera direction corresponds to (dominant axis).
    public static CameraView ViewForNormal(Vector3D n)
        => Math.Abs(n.Z) > 0.5 ? (n.Z > 0 ? CameraView.Top : CameraView.Bottom)
         : Math.Abs(n.Y) >= Math.Abs(n.X) ? (n.Y < 0 ? CameraView.Front : CameraView.Back)
         : (n.X < 0 ? CameraView.Left : CameraView.Right);

    // On-screen centre of the given face's quad, or null when that face is
    // back-facing (facing away from the camera) in the current orientation.
    public Point? FaceCenterOnScreen(CameraView v)
    {
        var g = (MeshGeometry3D)faces[v].model.Geometry;
        // Positions 0 and 2 are opposite corners, so their midpoint is the face centre, at ±0.5 on
        // the face's axis.
        var c = new Point3D((g.Positions[0].X + g.Positions[2].X) / 2,
                            (g.Positions[0].Y + g.Positions[2].Y) / 2,
                            (g.Positions[0].Z + g.Positions[2].Z) / 2);
        var dir = cam.LookDirection; dir.Normalize();
        // The centre's dot product with the look direction is negative only on the near side. With
        // the default camera looking +Y, FRONT (0,−0.5,0) gives −0.5 and is shown, BACK gives 0.5,
        // and the side faces give 0, so both return null.
        if (Vector3D.DotProduct((Vector3D)c, dir) >= 0)
            return null;

        var right = Vector3D.CrossProduct(dir, cam.UpDirection); right.Normalize();
        var up = Vector3D.CrossProduct(right, dir);
        // Pixels per world unit, e.g. 110 / 1.95 ≈ 56.4; FRONT under the default camera maps to
        // (55,55) in a 110×110 control.
        var scale = ActualWidth / cam.Width;
        return new Point(
            ActualWidth / 2 + Vector3D.DotProduct((Vector3D)c, right) * scale,
            ActualHeight / 2 - Vector3D.DotProduct((Vector3D)c, up) * scale);
    }

    // Hit-test at a point, fire ViewRequested, and return the face view hit
    // (null on miss) — so headless callers can drive the same path as a real
    // click.
    public CameraView? ClickAt(Point p)
    {
        // Takes the same route as a real click, except that no mouse event is marked as handled.
        var hit = FaceAt(p);
        if (hit is { } v)
            ViewRequested?.Invoke(this, v);
        return hit;
    }
}
