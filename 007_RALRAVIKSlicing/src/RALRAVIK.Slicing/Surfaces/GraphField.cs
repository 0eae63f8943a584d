using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Surfaces;

/// <summary>
/// The level field of a surface family over the plan: a height field h(x,y), with the layer surfaces
/// z = c - h(x,y) at printing level c. Covers planes (h = 0), cones and height maps.
/// </summary>
public abstract class GraphField : ISliceMap
{
    /// <summary>The printing height.</summary>
    public abstract double H(double x, double y);
    /// <summary>Gradient of h with respect to (x, y).</summary>
    public abstract Vec2 GradH(double x, double y);
    /// <summary>The strongest boundary tilt from the horizontal plane, in degrees.</summary>
    public abstract double MaxTiltDeg { get; }
    public abstract string Describe();
    public virtual bool IsLinear => false;
    public double Period => 0;

    /// <summary>
    /// The level is z + h, constant along each surface z = c - h, so the level of a surface point
    /// is its printing height c.
    /// </summary>
    public double Level(Vec3 p) => p.Z + H(p.X, p.Y);

    public void Map(Vec3 p, out double a, out double b, out double w)
    {
        a = p.X;
        b = p.Y;
        w = p.Z + H(p.X, p.Y);
    }

    public Vec3 Gradient(Vec3 p)
    {
        var gh = GradH(p.X, p.Y);
        // The gradient of z + h(x,y) in 3D; its z part is always 1, so it is never zero.
        return new Vec3(gh.X, gh.Y, 1);
    }

    /// <summary>The unit vertical (printing) direction of the surface.</summary>
    public Vec3 Normal(double x, double y)
    {
        var gh = GradH(x, y);
        return new Vec3(gh.X, gh.Y, 1).Normalized();
    }

    /// <summary>Height z of the surface at (x, y) with printing height c.</summary>
    public double Z(double c, double x, double y) => c - H(x, y);

    /// <summary>Maximum deviation of the field from its linear part (over the [p, q] segment, by sampling).</summary>
    public virtual double Nonlinearity(Vec3 p, Vec3 q)
    {
        var h0 = H(p.X, p.Y);
        var h1 = H(q.X, q.Y);
        double worst = 0;
        // Samples only t = 0.25, 0.5 and 0.75; the ends match the chord exactly. A bump between
        // samples is not seen.
        for (int s = 1; s <= 3; s++)
        {
            double t = 0.25 * s;
            worst = Math.Max(worst, Math.Abs(H(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t) - (h0 + (h1 - h0) * t)));
        }
        return worst;
    }

    /// <summary>
    /// The XY region where the surface z = c - h(x,y) lies above zMin, i.e. where h(x,y) is at most c - zMin.
    /// </summary>
    public virtual List<ExPolygon> RegionAboveZ(double c, double zMin, Geometry.Box2 box, double cell) =>
        Geometry.IsoRegion.Below(H, box, cell, c - zMin);
}

/// <summary>A horizontal psurface: h = 0.</summary>
public sealed class PlanarField : GraphField
{
    public static readonly PlanarField Instance = new();
    public override bool IsLinear => true;
    public override double H(double x, double y) => 0;
    public override Vec2 GradH(double x, double y) => Vec2.Zero;
    public override double MaxTiltDeg => 0;
    public override double Nonlinearity(Vec3 p, Vec3 q) => 0;
    /// <summary>
    /// With h = 0 the surface is the plane z = c, so it is above zMin everywhere in the box or
    /// nowhere. The test is strict: c equal to zMin gives nothing.
    /// </summary>
    public override List<ExPolygon> RegionAboveZ(double c, double zMin, Geometry.Box2 box, double cell) =>
        c > zMin ? [Geometry.Poly2.Rect(box)] : [];
    public override string Describe() => "planar";
}

/// <summary>
/// A conical psurface: the field h(x,y) = tan(alpha) G(r), r = |(x,y) - axis|, with G(r) = r - R0 for sense +1
/// and G(r) = R0 - r for sense -1. The iso level lines are circles about the axis.
///
/// flat_core clamps G at zero, so the surface is flat at the base level on the side of radius R0 where G
/// would be negative, and conical on the rest of the part.
/// </summary>
public sealed class ConeField : GraphField
{
    public Vec2 Axis { get; }
    public double AlphaDeg { get; }
    public double R0 { get; }
    /// <summary>+1 — h grows with the radius; -1 — h shrinks with it.</summary>
    public int Sense { get; }
    public bool FlatCore { get; }
    public double TanA { get; }
    public double SinA { get; }
    public double CosA { get; }

    public ConeField(Vec2 axis, double alphaDeg, double r0, int sense, bool flatCore)
    {
        Axis = axis;
        AlphaDeg = alphaDeg;
        // A negative R0 is clamped to zero.
        R0 = Math.Max(0, r0);
        // Any non-negative sense, zero included, becomes +1.
        Sense = sense >= 0 ? 1 : -1;
        FlatCore = flatCore;
        var alpha = alphaDeg * Math.PI / 180.0;
        TanA = Math.Tan(alpha);
        SinA = Math.Sin(alpha);
        CosA = Math.Cos(alpha);
    }

    /// <summary>The radial profile g with h = tan(alpha) g(r).</summary>
    public double G(double r)
    {
        // Example with Sense -1, R0 = 10: r = 4 gives G = 6; r = 12 gives -2, or 0 with FlatCore.
        if (Sense <= 0) return FlatCore ? Math.Max(0, R0 - r) : R0 - r;
        return FlatCore ? Math.Max(0, r - R0) : r - R0;
    }

    /// <summary>
    /// At r == R0 with FlatCore the slope is taken as 0 for both senses, so the kink counts as
    /// flat.
    /// </summary>
    public double GPrime(double r) => Sense > 0 ? (FlatCore && r <= R0 ? 0 : 1) : (FlatCore && r >= R0 ? 0 : -1);
    public bool OnCone(double r) => GPrime(r) != 0;

    public override double MaxTiltDeg => AlphaDeg;

    public override double H(double x, double y)
        => TanA * G(Math.Sqrt((x - Axis.X) * (x - Axis.X) + (y - Axis.Y) * (y - Axis.Y)));

    public override Vec2 GradH(double x, double y)
    {
        double dx = x - Axis.X, dy = y - Axis.Y;
        double r = Math.Sqrt(dx * dx + dy * dy);
        // On the axis the cone's gradient is undefined; zero is returned there, so the normal
        // there is vertical.
        if (r < 1e-12) return Vec2.Zero;
        // The gradient of r is (dx, dy) / r, scaled here by tan(alpha) times G'.
        double k = TanA * GPrime(r) / r;
        return new Vec2(dx * k, dy * k);
    }

    public override List<ExPolygon> RegionAboveZ(double c, double zMin, Geometry.Box2 box, double cell)
    {
        // A tangent below 1e-12 takes the planar answer, which also avoids dividing by it below.
        if (TanA < 1e-12) return c > zMin ? [Geometry.Poly2.Rect(box)] : [];
        // This bounds G, not h: the surface is above zMin where G(r) ≤ (c - zMin) / tan. Example:
        // c = 10, zMin = 4, alpha = 45° gives G ≤ 6.
        double hmax = (c - zMin) / TanA;
        if (Sense > 0)
        {
            // With FlatCore, G ≥ 0, so hmax ≤ 0 leaves only the flat core at z ≤ zMin; like the
            // planar case, nothing is strictly above.
            if (FlatCore && hmax <= 0) return [];
            // Sense +1: r - R0 ≤ hmax, so the region is the disc r ≤ R0 + hmax, clipped to the
            // box.
            double rIn = R0 + hmax;
            if (rIn <= 0) return [];
            return Geometry.PolyOpsX.Intersect([Geometry.Poly2.Disc(Axis, rIn, 0.001)], [Geometry.Poly2.Rect(box)]);
        }
        if (FlatCore && hmax <= 0) return [];
        // Sense -1: R0 - r ≤ hmax, so the region is r ≥ R0 - hmax: the box minus a disc, or the
        // whole box when that radius is not positive.
        double rOut = R0 - hmax;
        if (rOut <= 0) return [Geometry.Poly2.Rect(box)];
        return Geometry.PolyOpsX.Subtract([Geometry.Poly2.Rect(box)], [Geometry.Poly2.Disc(Axis, rOut, 0.001)]);
    }

    public override string Describe() =>
        $"cone z{(Sense > 0 ? "+" : "-")}tan({AlphaDeg:0.##})*{(FlatCore ? "max(0," : "(")}{(Sense > 0 ? $"r-{R0:0.###}" : $"{R0:0.###}-r")}) about ({Axis.X:0.###},{Axis.Y:0.###})";
}

/// <summary>The field of a base/tip surface supplied as a height map (the general case of the above).</summary>
public sealed class HeightFieldField : GraphField
{
    public Geometry.HeightField Field { get; }
    public string Origin { get; }
    private readonly double maxTilt;

    public HeightFieldField(Geometry.HeightField field, string origin)
    {
        Field = field;
        Origin = origin;
        // The tilt follows from the steepest slope: a slope of 1 gives 45°.
        maxTilt = Math.Atan(field.MaxSlope()) * 180.0 / Math.PI;
    }

    public override double H(double x, double y) => Field.Value(x, y);
    public override Vec2 GradH(double x, double y) => Field.Gradient(x, y);
    public override double MaxTiltDeg => maxTilt;

    /// <summary>
    /// The cell argument is ignored; the iso region is sampled at half the height map's own cell.
    /// </summary>
    public override List<ExPolygon> RegionAboveZ(double c, double zMin, Geometry.Box2 box, double cell) =>
        Geometry.IsoRegion.Below(Field.Value, box, Field.Cell * 0.5, c - zMin);

    public override string Describe() => $"height field ({Origin}, {Field.Nx}x{Field.Ny} @ {Field.Cell:0.###} mm, max tilt {maxTilt:0.#} deg)";
}

/// <summary>
/// A cylindrical psurface map: the level is the signed distance from a vertical axis (sense * r); the mapped
/// coordinates are the angle about the axis, with its branch cut at the seam, and z.
/// </summary>
public sealed class CylinderField : ISliceMap
{
    public Vec2 Axis { get; }
    /// <summary>The seam (the branch cut of the angle parameter) direction, in radians.</summary>
    public double Seam { get; }
    /// <summary>+1: radially outward.</summary>
    public int Sense { get; }

    public CylinderField(Vec2 axis, double seamAngleRad, int sense = 1)
    {
        Axis = axis;
        Seam = seamAngleRad;
        Sense = sense >= 0 ? 1 : -1;
    }

    public bool IsLinear => false;
    /// <summary>The angle coordinate is periodic over the full circle.</summary>
    public double Period => 2 * Math.PI;

    /// <summary>The tangential angle coordinate in (-pi, pi].</summary>
    public double Angle(Vec3 p) => Wrap(Math.Atan2(p.Y - Axis.Y, p.X - Axis.X) - Seam - Math.PI);
    /// <summary>
    /// In C#, % keeps the dividend's sign, so the remainder lies in (-2π, 2π) and is then shifted
    /// into (-π, π]. Example: 3π/2 gives -π/2, and -π gives π.
    /// </summary>
    public static double Wrap(double a)
    {
        a %= 2 * Math.PI;
        if (a <= -Math.PI) a += 2 * Math.PI; else if (a > Math.PI) a -= 2 * Math.PI;
        return a;
    }
    public double Radius(Vec3 p) => Math.Sqrt((p.X - Axis.X) * (p.X - Axis.X) + (p.Y - Axis.Y) * (p.Y - Axis.Y));

    public double Level(Vec3 p) => Sense * Radius(p);

    public void Map(Vec3 p, out double a, out double b, out double w)
    {
        double r = Radius(p);
        // With Sense -1 the level is -r, so levels increase towards the axis.
        w = Sense * r;
        b = p.Z;
        // The angle is undefined on the axis, so NaN is returned; callers must test for it.
        a = r < 1e-9 ? double.NaN : Angle(p);
    }

    public Vec3 Gradient(Vec3 p)
    {
        double dx = p.X - Axis.X, dy = p.Y - Axis.Y, r = Math.Sqrt(dx * dx + dy * dy);
        // On the axis any horizontal direction will do; UnitX is used to avoid dividing by zero.
        return r < 1e-12 ? Vec3.UnitX * Sense : new Vec3(Sense * dx / r, Sense * dy / r, 0);
    }

    /// <summary>The 3D point at angle coordinate theta, radius r and axial coordinate z.</summary>
    public Vec3 PointAt(double theta, double radius, double z)
    {
        // This adds back the Seam + π that Angle subtracts, so PointAt(Angle(p), Radius(p), p.Z)
        // returns p. The seam direction is the ±π cut.
        double a = theta + Seam + Math.PI;
        return new Vec3(Axis.X + radius * Math.Cos(a), Axis.Y + radius * Math.Sin(a), z);
    }

    public double Nonlinearity(Vec3 p, Vec3 q)
    {
        double r0 = Radius(p), r1 = Radius(q);
        double worst = 0;
        bool onAxis = r0 < 1e-9 || r1 < 1e-9;
        double a0 = onAxis ? 0 : Angle(p);
        // The sweep is wrapped into (-π, π], so a segment that crosses the seam is not counted as
        // almost a full turn.
        double da = onAxis ? 0 : Wrap(Angle(q) - a0);
        for (int s = 1; s <= 3; s++)
        {
            double t = 0.25 * s;
            var pt = Vec3.Lerp(p, q, t);
            double r = Radius(pt);
            worst = Math.Max(worst, Math.Abs(r - (r0 + (r1 - r0) * t)));
            // The angular error is multiplied by r to make it an arc length, in the same units as
            // the radial error.
            if (!onAxis && r > 1e-9) worst = Math.Max(worst, Math.Abs(Wrap(Angle(pt) - a0) - da * t) * r);
        }
        return worst;
    }

    public string Describe() => $"cylinder {(Sense > 0 ? "outward" : "inward")} about ({Axis.X:0.###},{Axis.Y:0.###}), seam at {Seam * 180 / Math.PI:0.#} deg";
}

/// <summary>
/// A boundary shared with the family below at height Z: points below Z belong to the lower family, and so do
/// points at Z inside Floor; they may not be printed twice.
/// </summary>
public sealed class FamilyBoundary
{
    /// <summary>Tolerance for psurface comparisons; 1 nm is far below anything physically meaningful.</summary>
    public const double Eps = 1e-6;

    /// <summary>The height of the boundary.</summary>
    public double Z { get; }
    /// <summary>The region at height Z that still belongs to the lower family.</summary>
    public IReadOnlyList<ExPolygon> Floor { get; }

    /// <summary>
    /// Points more than Eps below Z belong to the lower family. Points within Eps below Z, or at Z,
    /// stay with it only inside Floor; the rest belong to the family above.
    /// </summary>
    public FamilyBoundary(double z, IReadOnlyList<ExPolygon> floor) { Z = z; Floor = floor; }

    /// <summary>Whether the lower family prints this point.</summary>
    public bool BaseOwns(Vec3 p) => p.Z <= Z - Eps || (p.Z <= Z && Geometry.Poly2.Contains(Floor, p.XY));
}
