using HelixToolkit.Wpf.SharpDX;
using RALRAVIK.Contracts;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using System.Windows.Media.Media3D;
using Colors = System.Windows.Media.Colors;
using Visibility = System.Windows.Visibility;

namespace RALRAVIK.Viewer.Scene;
using static RALRAVIK.Viewer.Internal.Conv;

/// <summary>
/// Movement / rotation / scale handles parented at the editing target.
/// Each axis is a separate pickable element so picking yields the axis. <para/>
/// The handle set is CONSTANT IN SCREEN SIZE: <see cref="Place"/> scales it
/// in proportion to the camera's view size, so zooming never changes its footprint.
/// </summary>
internal sealed class Gizmo
{
    public Vec3 Center { get; private set; }
    public double Scale { get; private set; } = 30;

    /// <summary>World axes the handle is currently drawn / constrained along.</summary>
    public Vec3[] AxesW { get; private set; } = { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ };

    /// <summary>
    /// Drawn on top so the target never hides its own handles.
    /// </summary>
    private readonly TopMostGroup3D root = new() { EnableTopMost = true };
    public TopMostGroup3D Root => root;
    private readonly List<(MeshGeometryModel3D Model, GizmoHandle H, PhongMaterial Base)> handles = new();
    private static PhongMaterial Mat(uint rgb) => new()
    {
        DiffuseColor = C4(rgb, 1f), AmbientColor = C4(rgb, 1f) * .4f, EmissiveColor = C4(rgb, 1f) * .35f,
        SpecularColor = new SharpDX.Color4(.3f, .3f, .3f, 1), SpecularShininess = 30
    };
    private readonly PhongMaterial hot = Mat(0xFFD21F);
    private GizmoMode mode = GizmoMode.Move;
    private MeshGeometryModel3D? hovered;
    private bool suppressed;

    public Gizmo()
    {
        uint[] cols = { 0xE53935, 0x43A047, 0x1E88E5 };
        SharpDX.Vector3[] axes = { SharpDX.Vector3.UnitX, SharpDX.Vector3.UnitY, SharpDX.Vector3.UnitZ };
        for (int i = 0; i < 3; i++)
        {
            // translate: shaft + arrow head
            var move = new Rendering.MeshAcc();
            // Shaft starts at .12 so it clears the centre dot.
            Rendering.MeshFactory.Arrow(move, axes[i] * .12f, axes[i], .95f, .025f, .07f, .22f);
            Add(move, new GizmoHandle(GizmoMode.Move, i), Mat(cols[i]));

            // rotate: ring perpendicular to the axis
            var rot = new Rendering.MeshAcc();
            Rendering.MeshFactory.Torus(rot, SharpDX.Vector3.Zero, axes[i], .85f, .022f, 96, 8);
            Add(rot, new GizmoHandle(GizmoMode.Rotate, i), Mat(cols[i]));

            // scale: rod that ends in a cube
            var scl = new Rendering.MeshAcc();
            Rendering.MeshFactory.Cylinder(scl, axes[i] * .45f, axes[i], .018f, 0, 0.8f, 8);
            Rendering.MeshFactory.Box(scl, axes[i] * 0.9f, new SharpDX.Vector3(.13f, .13f, .13f));
            Add(scl, new GizmoHandle(GizmoMode.Scale, i), Mat(cols[i]));
        }
        // planar grips: small squares in each plane near the corner
        for (int p = 0; p < 3; p++)
        {
            // Plane p is spanned by the other two axes, with axes[p] as its normal and its colour.
            var i = axes[(p + 1) % 3];
            var j = axes[(p + 2) % 3];
            var pl = new Rendering.MeshAcc();
            Rendering.MeshFactory.Box(pl, (i + j) * .34f, i, j, axes[p], new SharpDX.Vector3(.20f, .20f, .012f));
            // Indices 4..6 are planar grips; index 3 is the uniform-scale dot.
            Add(pl, new GizmoHandle(GizmoMode.Move, 4 + p), Mat(cols[p]));
        }
        // center dot for scale (uniform)
        var dot = new Rendering.MeshAcc();
        Rendering.MeshFactory.Box(dot, SharpDX.Vector3.Zero, new SharpDX.Vector3(.16f, .16f, .16f));
        Add(dot, new GizmoHandle(GizmoMode.Scale, 3), Mat(0xEEEEEE));

        root.Visibility = Visibility.Collapsed;
        SetMode(mode);
    }

    private void Add(Rendering.MeshAcc m, GizmoHandle h, PhongMaterial mat)
    {
        // Culling is off so thin rings and flat grips show from both sides.
        var model = new MeshGeometryModel3D
        {
            Geometry = m.ToMesh(), Material = mat,
            Tag = h, CullMode = SharpDX.Direct3D11.CullMode.None,
        };
        handles.Add((model, h, mat));
        root.Children.Add(model);
    }

    public GizmoMode Mode => mode;
    public void SetMode(GizmoMode m)
    {
        mode = m;
        foreach (var (model, h, _) in handles)
            model.Visibility = (h.Op == m && !suppressed) ? Visibility.Visible : Visibility.Collapsed;
    }
    public bool Visible
    {
        get => root.Visibility == Visibility.Visible && !Suppressed;
        // With mode None the root is never shown.
        set => root.Visibility = (value && mode != GizmoMode.None && !Suppressed)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Hides every handle without changing the mode; while set, the handle
    /// cannot be shown. Distinct from <see cref="Visible"/>.
    /// </summary>
    public bool Suppressed
    {
        get => suppressed;
        set
        {
            suppressed = value;
            foreach (var (model, h, _) in handles)
                model.Visibility = (!value && h.Op == mode) ? Visibility.Visible : Visibility.Collapsed;
            // Clearing Suppressed does not reshow the root; Visible must be set again.
            if (value) root.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Recompute scale + placement so the handle stays a constant
    /// fraction of the view. <paramref name="axes"/> become the drawn frame.</summary>
    public void Place(Vec3 center, double viewSize, double screenFraction = .14,
        Vec3[]? axes = null)
    {
        Center = center;
        // Clamped so a zero view size never collapses the matrix. For example, viewSize 50 at .14
        // gives Scale 7.
        Scale = Math.Max(0.001, viewSize * screenFraction);
        AxesW = axes ?? new[] { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ };
        var a = AxesW;
        // Each row is one scaled axis and the last row is the translation, so local unit X lands
        // at center + a[0]*Scale.
        var m = new Matrix3D(
            a[0].X * Scale, a[0].Y * Scale, a[0].Z * Scale, 0,
            a[1].X * Scale, a[1].Y * Scale, a[1].Z * Scale, 0,
            a[2].X * Scale, a[2].Y * Scale, a[2].Z * Scale, 0, center.X, center.Y, center.Z, 1);
        root.Transform = new MatrixTransform3D(m);
    }

    /// <summary>Orthonormal world frame of a rigid object transform.</summary>
    public static Vec3[] LocalAxes(Transform3 t)
    {
        var mm = t.M;
        var x = new Vec3(mm[0], mm[4], mm[8]).Normalized();
        var y = new Vec3(mm[1], mm[5], mm[9]);
        // Strips x out of y so the frame stays orthonormal even when the transform carries shear
        // or non-uniform scale.
        var yp = (y - x * y.Dot(x)).Normalized();
        var zr = x.Cross(yp);
        // A mirrored transform yields a z opposite its third-column entries; flipping keeps the
        // gizmo's handedness matching the object.
        if (zr.Dot(new Vec3(mm[2], mm[6], mm[10])) < 0) zr = -zr;   // keep handedness
        return new[] { x, yp, zr };
    }

    public void Hover(MeshGeometryModel3D? model)
    {
        if (ReferenceEquals(hovered, model)) return;
        // Restores the previous handle's own material before highlighting the next.
        if (hovered != null) hovered.Material = handles.First(h => h.Model == hovered).Base;
        hovered = model;
        if (hovered != null) hovered.Material = hot;
    }

    public static readonly Vec3[] Axes = { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ };

    /// <summary>
    /// Parameter s of the point on the handle's axis nearest the pick ray
    /// (standard two-line closest point). World = center + s*axis.
    /// </summary>
    public static double AxisParam(Vec3 center, Vec3 axis, Vec3 origin, Vec3 dir)
    {
        var u = center - origin;
        var b = axis.Dot(dir);
        var d = dir.Dot(dir);
        var den = axis.Dot(axis) * d - b * b;
        // NaN rather than null here, so callers must test with double.IsNaN before using the
        // result.
        if (Math.Abs(den) < 1e-9) return double.NaN;   // ray parallel to axis
        // Closest-point parameter in units of axis length. For example, centre at the origin, axis
        // X, ray from (3,0,5) heading (0,0,-1): b=0, d=1, den=1, so s=3, which gives the point
        // (3,0,0).
        return (b * u.Dot(dir) - d * u.Dot(axis)) / den;
    }

    /// <summary>Signed angle (deg) of a drag point about a world axis
    /// through <paramref name="center"/>, measured against a reference
    /// direction projected into the rotation plane. Null if the ray parallels
    /// the plane or hits the center.</summary>
    public static double? PlaneAngle(Vec3 center, Vec3 axis, Vec3 origin, Vec3 dir,
        Vec3 reference)
    {
        var den = dir.Dot(axis);
        if (Math.Abs(den) < 1e-6) return null;
        var t = (center - origin).Dot(axis) / den;
        var p = origin + dir * t - center;
        // Removes the leftover out-of-plane component from rounding. This treats axis as unit
        // length.
        p = p - axis * p.Dot(axis);
        if (p.Length < 1e-9) return null;
        // Reference need not lie in the plane; only its in-plane part is used. The sign follows
        // the right-hand rule about axis.
        var refTan = reference - axis * reference.Dot(axis);
        return Math.Atan2(axis.Dot(refTan.Cross(p)), refTan.Dot(p)) * 180 / Math.PI;
    }

    /// <summary>World point where a pick ray meets a plane through
    /// <paramref name="center"/> with world normal <paramref name="axis"/>
    /// (planar move handle). Null if ray parallels the plane.</summary>
    public static Vec3? PlanePoint(Vec3 center, Vec3 axis, Vec3 origin, Vec3 dir)
    {
        var den = dir.Dot(axis);
        if (Math.Abs(den) < 1e-6) return null;
        return origin + dir * ((center - origin).Dot(axis) / den);
    }

    /// <summary>
    /// A step of zero or less disables snapping. Math.Round rounds halves to even: Snap(7.5,5)=10
    /// but Snap(12.5,5)=10.
    /// </summary>
    public static double Snap(double v, double step) => step > 0 ? Math.Round(v / step) * step : v;
}

/// <summary>Per-mesh-part identity used by hit-testing for sub-object selection.</summary>
internal sealed record PickTag(System.Guid ObjectId, int VolumeIndex);
