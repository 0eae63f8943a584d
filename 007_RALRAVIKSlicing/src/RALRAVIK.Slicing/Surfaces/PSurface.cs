using RALRAVIK.Contracts;

namespace RALRAVIK.Slicing.Surfaces;

/// <summary>
/// A layer surface: a level set of a slice map at level Level. The layer holds the points whose level lies in
/// (PrevLevel, Level], restricted to the family's domain.
/// </summary>
public abstract class LayerSurfaceBase : ILayerSurface
{
    /// <summary>
    /// Null means the layer below lies one LevelStep down.
    /// </summary>
    private double? prevLevel;

    protected LayerSurfaceBase(int index, double level, double levelStep, double thickness)
    {
        Index = index;
        Level = level;
        LevelStep = levelStep;
        Thickness = thickness;
    }

    public abstract SurfaceKind Kind { get; }
    public abstract ISliceMap Map { get; }
    public abstract Vec3 To3DAtLevel(Vec2 uv, double level);
    public abstract Vec3 NozzleAxis(Vec2 uv);
    public abstract double SignedDistance(Vec3 p);
    public abstract Vec2 ToUV(Vec3 p);
    internal abstract Vec2 UVFromMapped(double a, double b);
    public abstract string Describe();

    public int Index { get; }
    public double Thickness { get; }
    public double Level { get; }
    public double LevelStep { get; }

    /// <summary>The level of the layer below; one level step down unless set.</summary>
    public double PrevLevel
    {
        get => prevLevel ?? Level - LevelStep;
        internal set => prevLevel = value;
    }

    /// <summary>The level halfway through the layer.</summary>
    public double SliceLevel => Level - 0.5 * LevelStep;

    public FamilyBoundary? Upper { get; internal set; }
    public FamilyBoundary? Lower { get; internal set; }

    /// <summary>
    /// These defaults mean no limit; HasDomain and DomainText test against them.
    /// </summary>
    public double DomainMinZ { get; init; } = double.NegativeInfinity;
    public double DomainMaxRadius { get; init; } = double.PositiveInfinity;
    public double DomainMinRadius { get; init; }
    public Vec2 DomainCenter { get; init; }

    public bool HasDomain =>
        !double.IsNegativeInfinity(DomainMinZ) || !double.IsPositiveInfinity(DomainMaxRadius) || DomainMinRadius > 0;

    /// <summary>Whether the point belongs to this surface's family, by the family boundaries and the domain limits.</summary>
    public bool InFamilyDomain(Vec3 p)
    {
        // With an upper boundary, this family is the lower one there, so it keeps only the points
        // that the boundary gives to the lower family.
        if (Upper != null && !Upper.BaseOwns(p)) return false;
        if (Lower != null)
        {
            // DomainMinZ applies only when there is no lower boundary. The negated comparison also
            // rejects a NaN z.
            if (Lower.BaseOwns(p)) return false;
        }
        else if (!(p.Z > DomainMinZ)) return false;
        // With no radial limits, DomainCenter is not used.
        if (double.IsPositiveInfinity(DomainMaxRadius) && DomainMinRadius <= 0) return true;
        double r = (p.XY - DomainCenter).Length;
        return r <= DomainMaxRadius && r >= DomainMinRadius;
    }

    /// <summary>Whether the point's level lies in (PrevLevel, Level].</summary>
    public bool InSlab(Vec3 p)
    {
        double level = Map.Level(p);
        // The slab is half-open: a point at exactly Level is in this layer and one at PrevLevel in
        // the layer below, so no point falls in both.
        return level > PrevLevel && level <= Level;
    }

    public bool InDomain(Vec3 p) => InFamilyDomain(p) && InSlab(p);

    public double LevelOf(Vec3 p) => Map.Level(p);

    public Vec3 To3D(Vec2 uv) => To3DAtLevel(uv, Level);

    /// <summary>The layer thickness at a surface point: the level step over the level gradient's length.</summary>
    public double ThicknessAt(Vec2 uv) => LevelStep / Map.Gradient(To3D(uv)).Length;

    /// <summary>
    /// For a graph the gradient length is sqrt(1 + |∇h|²). Example: a 0.2 step where |∇h| = 1 gives
    /// 0.2/√2 ≈ 0.141.
    /// </summary>
    public double LocalThickness(Vec2 uv) => ThicknessAt(uv);

    /// <summary>The first fundamental form (E, F, G) of the surface in uv; the identity by default.</summary>
    public virtual (double E, double F, double G) Metric(Vec2 uv) => (1, 0, 1);

    /// <summary>The surface length of a unit uv step in direction dir.</summary>
    public double LengthFactor(Vec2 uv, Vec2 dir)
    {
        var d = dir.Normalized();
        var (e, f, g) = Metric(uv);
        // sqrt(dᵀ M d) for the unit direction d. Example: a graph with ∇h = (1, 0) has E = 2, so a
        // unit step in x has length √2.
        return Math.Sqrt(e * d.X * d.X + 2 * f * d.X * d.Y + g * d.Y * d.Y);
    }

    /// <summary>The uv length of a unit surface offset along the uv normal n.</summary>
    public double OffsetScale(Vec2 uv, Vec2 n)
    {
        var d = n.Normalized();
        var (e, f, g) = Metric(uv);
        double det = e * g - f * f;
        // This uses the inverse metric [[G, -F], [-F, E]] / det. With ∇h = (1, 0) and n = (1, 0)
        // it gives sqrt(1/2) ≈ 0.707. For a graph, det = 1 + |∇h|², which is never below 1.
        return Math.Sqrt((g * d.X * d.X - 2 * f * d.X * d.Y + e * d.Y * d.Y) / det);
    }

    /// <summary>The nozzle axis's tilt from the vertical, in degrees.</summary>
    public double TiltDeg(Vec2 uv) => Math.Acos(Math.Clamp(NozzleAxis(uv).Z, -1, 1)) * 180 / Math.PI;

    public override string ToString() => Describe();

    protected string DomainText()
    {
        // Only the limits that are set appear in the text.
        var minZ = double.IsNegativeInfinity(DomainMinZ) ? "" : $" z>{DomainMinZ:0.###}";
        var maxR = double.IsPositiveInfinity(DomainMaxRadius) ? "" : $" r<={DomainMaxRadius:0.###}@({DomainCenter.X:0.##},{DomainCenter.Y:0.##})";
        var minR = DomainMinRadius > 0 ? $" r>={DomainMinRadius:0.###}@({DomainCenter.X:0.##},{DomainCenter.Y:0.##})" : "";
        return minZ + maxR + minR;
    }
}

/// <summary>A layer surface z = Level − h(x,y) over a graph field, with uv the plan position.</summary>
public abstract class GraphSurface : LayerSurfaceBase
{
    protected GraphSurface(GraphField field, int index, double level, double levelStep, double thickness)
        : base(index, level, levelStep, thickness) { Field = field; }

    public GraphField Field { get; }
    public override ISliceMap Map => Field;

    public override Vec3 To3DAtLevel(Vec2 uv, double level) => new(uv.X, uv.Y, level - Field.H(uv.X, uv.Y));
    public override Vec3 NozzleAxis(Vec2 uv) => Field.Normal(uv.X, uv.Y);
    public override Vec2 ToUV(Vec3 p) => p.XY;
    internal override Vec2 UVFromMapped(double a, double b) => new(a, b);

    public override (double E, double F, double G) Metric(Vec2 uv)
    {
        var g = Field.GradH(uv.X, uv.Y);
        // The first fundamental form of the graph (x, y, c - h). The sign of h drops out, since
        // only squares and the product enter.
        return (1 + g.X * g.X, g.X * g.Y, 1 + g.Y * g.Y);
    }

    /// <summary>Distance to the nearest surface point, found by Newton steps in the plan; negative below the surface.</summary>
    public override double SignedDistance(Vec3 p)
    {
        double x = p.X, y = p.Y;
        // At most 40 steps; the loop stops early once a step is shorter than 1e-13, because the
        // squared length is compared with 1e-26.
        for (int it = 0; it < 40; it++)
        {
            double z = Level - Field.H(x, y);
            var gh = Field.GradH(x, y);
            // (sx, sy) is the slope of z = Level - h, which is -∇h.
            double sx = -gh.X, sy = -gh.Y;
            double dz = z - p.Z;
            // The gradient of half the squared distance from p to the surface point over (x, y);
            // it is zero at the foot of the perpendicular.
            double rx = x - p.X + sx * dz;
            double ry = y - p.Y + sy * dz;
            // This is the Gauss–Newton matrix: it drops the second derivatives of h and is exact
            // for linear fields.
            double a11 = 1 + sx * sx, a12 = sx * sy, a22 = 1 + sy * sy;
            double det = a11 * a22 - a12 * a12;
            // A 2×2 solve by Cramer's rule. det = 1 + sx² + sy² ≥ 1, so it never divides by zero.
            double stepX = -(a22 * rx - a12 * ry) / det;
            double stepY = -(a11 * ry - a12 * rx) / det;
            x += stepX;
            y += stepY;
            if (stepX * stepX + stepY * stepY < 1e-26) break;
        }
        var foot = new Vec3(x, y, Level - Field.H(x, y));
        double d = (p - foot).Length;
        // As in the cone, the sign comes from comparing levels and not from the Newton result.
        return Field.Level(p) - Level >= 0 ? d : -d;
    }
}
