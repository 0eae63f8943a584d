// Stand-in for the HelixToolkit renderer (HelixToolkit.Wpf.SharpDX): only the members RALRAVIK.Viewer calls; nothing is rendered.
// The camera maths and the ray hit test are plain geometry, so picking works without a GPU.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.SharpDX.Core;
using SharpDX;
using HitTestResult = HelixToolkit.SharpDX.Core.HitTestResult;
using MeshGeometry3D = HelixToolkit.SharpDX.Core.MeshGeometry3D;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace HelixToolkit.Wpf.SharpDX;

public abstract class Camera { }

public abstract class ProjectionCamera : Camera
{
    public Point3D Position { get; set; } = new(0, 0, 10);
    public Vector3D LookDirection { get; set; } = new(0, 0, -10);
    public Vector3D UpDirection { get; set; } = new(0, 1, 0);
    public double NearPlaneDistance { get; set; } = 0.1;
    public double FarPlaneDistance { get; set; } = 1e5;
}

/// <summary>Perspective camera; <see cref="FieldOfView"/> is the horizontal angle in degrees.</summary>
public class PerspectiveCamera : ProjectionCamera
{
    public double FieldOfView { get; set; } = 45;
}

/// <summary>Orthographic camera; <see cref="Width"/> is the visible width in scene units.</summary>
public class OrthographicCamera : ProjectionCamera
{
    public double Width { get; set; } = 10;
}

public sealed class DefaultEffectsManager { }

/// <summary>Outline post effect applied to the elements whose PostEffects name <see cref="EffectName"/>.</summary>
public class PostEffectMeshBorderHighlight : Element3D
{
    public string EffectName { get; set; } = "";
    public Color4 Color { get; set; } = new(1, 0, 0, 1);
}

public enum MSAALevel { Disable, Two, Four, Eight }

/// <summary>The 3D view: a camera and the element tree in <see cref="Items"/>.</summary>
public class Viewport3DX : Control
{
    public Camera Camera { get; set; } = new PerspectiveCamera();
    public ObservableCollection<Element3D> Items { get; } = new();
    public DefaultEffectsManager? EffectsManager { get; set; }
    public Color BackgroundColor { get; set; } = Colors.White;
    public MSAALevel MSAA { get; set; } = MSAALevel.Disable;
}

public static class ViewportExtensions
{
    static (double W, double H) Size(Viewport3DX vp) => (Math.Max(1, vp.ActualWidth), Math.Max(1, vp.ActualHeight));

    static (Vector3D Look, Vector3D Right, Vector3D Up) Frame(ProjectionCamera c)
    {
        var look = c.LookDirection; look.Normalize();
        var right = Vector3D.CrossProduct(look, c.UpDirection); right.Normalize();
        return (look, right, Vector3D.CrossProduct(right, look));
    }

    /// <summary>The view ray through screen point <paramref name="p"/> (pixels, origin top left).</summary>
    public static Ray UnProject(this Viewport3DX vp, Point p)
    {
        var c = (ProjectionCamera)vp.Camera;
        var (w, h) = Size(vp);
        var (look, right, up) = Frame(c);
        double x = 2 * p.X / w - 1, y = 1 - 2 * p.Y / h;
        Point3D o = c.Position; Vector3D d = look;
        if (c is OrthographicCamera oc) o += right * (x * oc.Width / 2) + up * (y * oc.Width * h / w / 2);
        else
        {
            double t = Math.Tan(((PerspectiveCamera)c).FieldOfView * Math.PI / 360);
            d = look + right * (x * t) + up * (y * t * h / w);
            d.Normalize();
        }
        return new Ray(new Vector3((float)o.X, (float)o.Y, (float)o.Z), new Vector3((float)d.X, (float)d.Y, (float)d.Z));
    }

    /// <summary>Screen point (pixels) of world point <paramref name="p"/>.</summary>
    public static Point Project(this Viewport3DX vp, Point3D p)
    {
        var c = (ProjectionCamera)vp.Camera;
        var (w, h) = Size(vp);
        var (look, right, up) = Frame(c);
        var d = p - c.Position;
        double x, y;
        if (c is OrthographicCamera oc) { x = Vector3D.DotProduct(d, right) / (oc.Width / 2); y = Vector3D.DotProduct(d, up) / (oc.Width * h / w / 2); }
        else
        {
            double t = Math.Tan(((PerspectiveCamera)c).FieldOfView * Math.PI / 360), z = Math.Max(1e-9, Vector3D.DotProduct(d, look));
            x = Vector3D.DotProduct(d, right) / (z * t); y = Vector3D.DotProduct(d, up) / (z * t * h / w);
        }
        return new Point((x + 1) / 2 * w, (1 - y) / 2 * h);
    }

    /// <summary>Every visible, hit-testable mesh triangle under <paramref name="p"/>, nearest first.</summary>
    public static IList<HitTestResult> FindHits(this Viewport3DX vp, Point p)
    {
        var ray = vp.UnProject(p);
        var hits = new List<HitTestResult>();
        foreach (var e in vp.Items) Hit(e, Matrix3D.Identity, ray, hits);
        return hits.OrderBy(h => h.Distance).ToList();
    }

    static void Hit(Element3D e, Matrix3D parent, Ray ray, List<HitTestResult> hits)
    {
        if (e.Visibility != Visibility.Visible || !e.IsHitTestVisible) return;
        var m = e.Transform.Value * parent;
        if (e is GroupElement3D g) { foreach (var c in g.Children) Hit(c, m, ray, hits); return; }
        if (e is not GeometryModel3D { Geometry: MeshGeometry3D { Positions: { } pos, TriangleIndices: { } ix } }) return;
        var w = new Vector3[pos.Count];
        for (int i = 0; i < w.Length; i++)
        {
            var q = m.Transform(new Point3D(pos[i].X, pos[i].Y, pos[i].Z));
            w[i] = new Vector3((float)q.X, (float)q.Y, (float)q.Z);
        }
        for (int t = 0; t + 2 < ix.Count; t += 3)
        {
            int a = ix[t], b = ix[t + 1], c = ix[t + 2];
            if (!ray.Intersects(ref w[a], ref w[b], ref w[c], out float dist)) continue;
            hits.Add(new HitTestResult
            {
                ModelHit = e, Distance = dist,
                NormalAtHit = Vector3.Normalize(Vector3.Cross(w[b] - w[a], w[c] - w[a])),
                TriangleIndices = Tuple.Create(a, b, c),
            });
        }
    }

    /// <summary>A <paramref name="width"/> x <paramref name="height"/> image of the view; without a renderer, the background colour.</summary>
    public static BitmapSource RenderBitmap(this Viewport3DX vp, int width, int height)
    {
        var c = vp.BackgroundColor;
        var px = new byte[width * height * 4];
        for (int i = 0; i < px.Length; i += 4) { px[i] = c.B; px[i + 1] = c.G; px[i + 2] = c.R; px[i + 3] = c.A; }
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, px, width * 4);
    }
}
