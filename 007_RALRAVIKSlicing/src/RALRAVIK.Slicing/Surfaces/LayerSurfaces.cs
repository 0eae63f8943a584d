using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Surfaces;

/// <summary>
/// A planar printing psurface at height z. Layer i of its family contains the points with
/// z_{i-1} &lt; z ≤ z_i.
/// </summary>
public sealed class PlanarSurface : GraphSurface
{
    /// <summary>
    /// On a plane the level is z, so the thickness equals the level step.
    /// </summary>
    public PlanarSurface(int index, double z, double thickness) : base(PlanarField.Instance, index, z, thickness, thickness) { }
    public PlanarSurface(PlanarField family, int index, double z, double thickness) : base(family, index, z, thickness, thickness) { }

    public override SurfaceKind Kind => SurfaceKind.Planar;
    public double Z => Level;
    public override Vec3 NozzleAxis(Vec2 uv) => Vec3.UnitZ;
    public override double SignedDistance(Vec3 p) => p.Z - Level;
    public override string Describe() => $"L{Index} planar z={Level:0.###} h={Thickness:0.###}{DomainText()}";
}

/// <summary>
/// A conical psurface over a ConeField: z = c − tan(alpha)·G(r). Its thickness is the level step times cos(alpha).
/// </summary>
public sealed class ConicalSurface : GraphSurface
{
    public ConeField Cone { get; }

    /// <summary>
    /// Neighbouring cone surfaces are parallel, and their normal spacing is step·cos(alpha).
    /// Example: a 0.2 step at 45° gives about 0.141.
    /// </summary>
    public ConicalSurface(ConeField field, int index, double c, double levelStep)
        : base(field, index, c, levelStep, levelStep * field.CosA) { Cone = field; }

    public override SurfaceKind Kind => SurfaceKind.Conical;
    /// <summary>Distance to the surface z = c − tan(alpha)·G(r), measured in the meridian plane.</summary>
    public override double SignedDistance(Vec3 p)
    {
        var c = Cone;
        double r = (p.XY - c.Axis).Length;
        double zc = p.Z;
        double h = Level, tan = c.TanA;
        var point = new Vec2(r, zc);
        // eR runs down the generator, with z falling as r grows, for Sense +1; eZ runs up it for
        // Sense -1.
        Vec2 eR = new(c.CosA, -c.SinA), eZ = new(c.CosA, c.SinA);
        // Distance in the (r, z) half-plane to the surface profile. Sense +1: with FlatCore, a
        // flat segment out to R0 and then the falling ray; without it, the ray from the apex at z
        // = h + tan·R0. Sense -1: with FlatCore, the cone segment up to (R0, h) and then a flat
        // ray; without it, the rising ray from the apex at h - tan·R0.
        double d = c.Sense > 0
            ? (c.FlatCore
                ? Math.Min(Poly2Seg(point, new Vec2(0, h), new Vec2(c.R0, h)), Ray(point, new Vec2(c.R0, h), eR))
                : Ray(point, new Vec2(0, h + tan * c.R0), eR))
            : (c.FlatCore
                ? Math.Min(Poly2Seg(point, new Vec2(0, h - tan * c.R0), new Vec2(c.R0, h)), Ray(point, new Vec2(c.R0, h), new Vec2(1, 0)))
                : Ray(point, new Vec2(0, h - tan * c.R0), eZ));
        // The sign comes from the level and not from the geometry: levels at or above this surface
        // give a non-negative distance.
        return c.Level(p) - h >= 0 ? d : -d;
    }

    private static double Poly2Seg(Vec2 p, Vec2 a, Vec2 b) => Geometry.Poly2.SegDist(p, a, b);
    private static double Ray(Vec2 p, Vec2 s, Vec2 dir)
    {
        // t is clamped at zero so a point behind the start measures to the start, as for a ray and
        // not a full line.
        double t = Math.Max(0, (p - s).Dot(dir));
        return (p - (s + dir * t)).Length;
    }
    public override string Describe() => $"L{Index} conical c={Level:0.###} ({Cone.Describe()}) h={Thickness:0.###}{DomainText()}";
}

/// <summary>
/// A curved psurface over any graph field, such as a height map. Its thickness is the level step times the
/// cosine of the field's maximum tilt.
/// </summary>
public class CurvedSurface : GraphSurface
{
    /// <summary>
    /// The steepest tilt gives the smallest normal spacing, and it is used for the whole surface.
    /// Example: a 0.2 step at 30° gives about 0.173.
    /// </summary>
    public CurvedSurface(GraphField field, int index, double c, double levelStep)
        : base(field, index, c, levelStep, levelStep * Math.Cos(field.MaxTiltDeg * Math.PI / 180)) { }

    public override SurfaceKind Kind => SurfaceKind.Curved;
    public override string Describe() => $"L{Index} curved c={Level:0.###} ({Field.Describe()}) h={Thickness:0.###}{DomainText()}";
}

/// <summary>
/// A psurface materialised by a height map — the same psurface as CurvedSurface over the HeightFieldField,
/// with the height field at hand.
/// </summary>
public sealed class HeightFieldSurface : CurvedSurface
{
    public HeightFieldField HeightField { get; }
    public HeightFieldSurface(HeightFieldField field, int index, double c, double levelStep) : base(field, index, c, levelStep)
        => HeightField = field;
}

/// <summary>
/// A cylindrical psurface about the field's axis: its level is the signed radius (sense·r), and its surface
/// coordinates are the arc length theta·R and the axial coordinate z.
/// </summary>
public sealed class CylindricalSurface : LayerSurfaceBase
{
    /// <summary>
    /// The level is Sense·radius, so inward layers have negative levels and Radius recovers the
    /// positive radius.
    /// </summary>
    public CylindricalSurface(CylinderField field, int index, double radius, double step)
        : base(index, field.Sense * radius, step, step) { Field = field; }

    public CylinderField Field { get; }
    public override SurfaceKind Kind => SurfaceKind.Cylindrical;
    public override ISliceMap Map => Field;
    /// <summary>The radius of the surface.</summary>
    public double Radius => Field.Sense * Level;
    /// <summary>A surface point at arc length uv.X, axial coordinate uv.Y.</summary>
    public override Vec3 To3DAtLevel(Vec2 uv, double level) => Field.PointAt(uv.X / Radius, Field.Sense * level, uv.Y);
    /// <summary>
    /// The gradient does not depend on z, so z = 0 is used; uv.X / Radius turns the arc length back
    /// into the angle.
    /// </summary>
    public override Vec3 NozzleAxis(Vec2 uv) => Field.Gradient(Field.PointAt(uv.X / Radius, Radius, 0));
    /// <summary>Exact: distance to the cylinder, negative on the side of the lower levels.</summary>
    public override double SignedDistance(Vec3 p) => Field.Sense * (Field.Radius(p) - Radius);
    /// <summary>(theta·R, axial): lengths to match radial ones, and the axial coordinate everything else uses.</summary>
    public override Vec2 ToUV(Vec3 p) => new(Field.Angle(p) * Radius, p.Z);
    /// <summary>
    /// The mapped a is the angle; it is scaled to an arc length to match ToUV.
    /// </summary>
    internal override Vec2 UVFromMapped(double a, double b) => new(a * Radius, b);
    public override string Describe() => $"L{Index} cylindrical r={Radius:0.###} ({Field.Describe()}) h={Thickness:0.###}{DomainText()}";
}
