using RALRAVIK.Contracts;

namespace RALRAVIK.Core;

/// <summary>
/// Translate / rotate / mirror / center &amp; drop-to-bed / uniform scale / fit-to-volume.
/// Results are plain transform applications on ModelObject.Transform.
/// </summary>
public static class Placement
{
    /// <summary>Apply delta on top of the existing world placement.</summary>
    public static void Apply(ModelObject o, Transform3 delta) => o.Transform = delta * o.Transform;

    /// <summary>
    /// Shifts so the lowest Z becomes 0; an empty box gives identity.
    /// </summary>
    public static Transform3 DropToBedDelta(BBox3 b) => b.IsEmpty ? Transform3.Identity : Transform3.Translation(new Vec3(0, 0, -b.Min.Z));

    /// <summary>Move minimum Z to the bedplate (Z=0).</summary>
    public static void DropToBed(ModelObject o) => Apply(o, DropToBedDelta(MeshMath.Bounds(o)));
    public static TriangleMesh DropToBed(TriangleMesh m) => MeshMath.Transform(m, DropToBedDelta(MeshMath.Bounds(m)));

    public static Transform3 CenterOnCAxisDelta(TriangleMesh world, bool enclosingCircle = false)
    {
        if (enclosingCircle)
        {
            var fp = ConvexHull2D.FootprintXY(world);
            if (fp.Count == 0) return Transform3.Identity;
            var (c, _) = ConvexHull2D.MinEnclosingCircle(fp);
            // Only X and Y move; height is kept.
            return Transform3.Translation(new Vec3(-c.X, -c.Y, 0));
        }
        var b = MeshMath.Bounds(world);
        // Box-center mode also leaves Z alone; an empty mesh gives identity.
        return b.IsEmpty ? Transform3.Identity : Transform3.Translation(new Vec3(-b.Center.X, -b.Center.Y, 0));
    }

    /// <summary>Align C axis: AABB center or minimum enclosing circle of the XY footprint.</summary>
    public static void CenterOnCAxis(ModelObject o, bool enclosingCircle = false)
        => Apply(o, CenterOnCAxisDelta(MeshMath.WorldMesh(o), enclosingCircle));
    public static TriangleMesh CenterOnCAxis(TriangleMesh m, bool enclosingCircle = false)
        => MeshMath.Transform(m, CenterOnCAxisDelta(m, enclosingCircle));

    public static Transform3 RotateAboutCenterDelta(BBox3 b, Vec3 axis, double angleRad)
        => TransformUtil.RotationAbout(b.Center, axis, angleRad);
    /// <summary>Rotate model by angle about axis through AABB center.</summary>
    public static void RotateAboutCenter(ModelObject o, Vec3 axis, double angleRad)
        => Apply(o, RotateAboutCenterDelta(MeshMath.Bounds(o), axis, angleRad));

    /// <summary>
    /// Mirroring about the box center leaves the box where it was.
    /// </summary>
    public static Transform3 MirrorDelta(BBox3 b, int axis) => TransformUtil.MirrorAbout(b.Center, axis);
    public static void Mirror(ModelObject o, int axis) => Apply(o, MirrorDelta(MeshMath.Bounds(o), axis));

    /// <summary>Uniform scale about the bottom-center (keepOnBed) or the AABB center.</summary>
    public static Transform3 ScaleDelta(BBox3 b, double factor, bool keepOnBed = true)
        => TransformUtil.ScaleAbout(keepOnBed ? new Vec3(b.Center.X, b.Center.Y, b.Min.Z) : b.Center,
                                    new Vec3(factor, factor, factor));
    public static void Scale(ModelObject o, double factor, bool keepOnBed = true)
        => Apply(o, ScaleDelta(MeshMath.Bounds(o), factor, keepOnBed));

    /// <summary>Largest uniform factor so extents ≤ size; degenerate dimensions are ignored (1 if none remain).</summary>
    public static double FitFactor(BBox3 b, Vec3 size)
    {
        if (b.IsEmpty) return 1;
        var s = b.Size;
        // f stays MaxValue only when every extent is zero, and then 1 is returned. Example:
        // 100×50×0 into 250×250×200 gives min(2.5, 5) = 2.5.
        double f = double.MaxValue;
        if (s.X > 0) f = Math.Min(f, size.X / s.X);
        if (s.Y > 0) f = Math.Min(f, size.Y / s.Y);
        if (s.Z > 0) f = Math.Min(f, size.Z / s.Z);
        return f == double.MaxValue ? 1 : f;
    }

    /// <summary>Largest uniform factor fitting the work cylinder: the horizontal footprint's minimum enclosing
    /// circle must fit in radius diameter/2 and Z extent ≤ height.</summary>
    public static double FitFactorCylinder(TriangleMesh world, double diameter, double height)
    {
        var fp = ConvexHull2D.FootprintXY(world);
        if (fp.Count == 0) return 1;
        // Example: radius 150 against diameter 250 gives 125/150 ≈ 0.83 unless height is tighter.
        double r = ConvexHull2D.MinEnclosingCircle(fp).radius;
        var b = MeshMath.Bounds(world);
        double f = double.MaxValue;
        if (r > 0) f = Math.Min(f, diameter / 2.0 / r); // r==0 (single point) ⇒ unbounded by radius
        if (b.Size.Z > 0) f = Math.Min(f, height / b.Size.Z);
        return f == double.MaxValue ? 1 : f;
    }

    /// <summary>Fit-to-box: proportional scale, bed-dropped, centered.</summary>
    public static void ScaleToFit(ModelObject o, Vec3 size)
    {
        // Scaling about the bottom center keeps the lowest Z; DropToBed then puts it at 0 in case
        // it was not, and centering comes last since it moves only X and Y.
        double k = FitFactor(MeshMath.Bounds(o), size);
        Scale(o, k, keepOnBed: true);
        DropToBed(o);
        CenterOnCAxis(o);
    }

    /// <summary>Fit the model into the machine's work volume (default machine if none given). 5-axis machines fit
    /// the horizontal footprint to the work cylinder and Z ≤ height, then drop to bed and center on the enclosing
    /// circle; otherwise the model is fitted to a 250×250×height box.</summary>
    public static void ScaleToFitWorkVolume(ModelObject o, MachineModel? machine = null, bool fiveAxis = true)
    {
        machine ??= new MachineModel();
        if (fiveAxis)
        {
            // Measured on the world mesh so the existing transform is included.
            double k = FitFactorCylinder(MeshMath.WorldMesh(o), machine.WorkDiameter, machine.WorkHeight);
            Scale(o, k, keepOnBed: true);
            DropToBed(o);
            CenterOnCAxis(o, enclosingCircle: true);
        }
        else
        {
            // The box is 250×250 regardless of the machine's work diameter.
            ScaleToFit(o, new Vec3(250, 250, machine.WorkHeight));
        }
    }

    /// <summary>True if mesh fits the work cylinder (diameter 250, height 250 default).
    /// Only vertices referenced by some triangle participate; tol absorbs rounding at exact fit.</summary>
    public static bool FitsCylinder(TriangleMesh world, double diameter = 250, double height = 250, double tol = 1e-6)
    {
        // Squared radius with tol added before squaring, compared with squared XY distance so no
        // square root is taken.
        double rr = (diameter / 2 + tol) * (diameter / 2 + tol);
        // Vertices no triangle uses cannot fail the test.
        var used = MeshMath.UsedVertices(world);
        for (int i = 0; i < world.Vertices.Count; i++)
        {
            if (!used[i]) continue;
            var v = world.Vertices[i];
            if (v.X * v.X + v.Y * v.Y > rr || v.Z < -tol || v.Z > height + tol) return false;
        }
        return true;
    }
}
