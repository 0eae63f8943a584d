using RALRAVIK.Contracts;

namespace RALRAVIK.Analysis;

/// <summary>
/// <see cref="ILayerSurface"/> - a flat layer at constant Z, nozzle vertical (tilt B = 0).
/// Plane coordinates map directly to X and Y.
/// </summary>
public sealed class PlanarLayer : ILayerSurface
{
    public PlanarLayer(int index, double z, double thickness)
    { Index = index; Z = z; Thickness = thickness; }

    public double Z { get; }
    public SurfaceKind Kind => SurfaceKind.Planar;
    public int Index { get; }
    public double Thickness { get; }
    public Vec3 To3D(Vec2 uv) => new(uv.X, uv.Y, Z);
    public Vec3 NozzleAxis(Vec2 uv) => Vec3.UnitZ;   // tilt B = 0: vertical
    /// <summary>
    /// Positive above the plane, negative below.
    /// </summary>
    public double SignedDistance(Vec3 p) => p.Z - Z;
    public string Describe() => $"planar z = {Z:F3}";
}

/// <summary>
/// A conical layer: a flat core of radius <c>coreRadius</c> at height <c>level</c>,
/// outside which the height falls at <c>tan(angle)</c> per unit radius. Plane
/// coordinates map directly to X and Y.
/// </summary>
public sealed class ConicalLayer : ILayerSurface
{
    public ConicalLayer(int index, double level, double coreRadius, double angleDeg, double thickness)
    {
        Index = index; Level = level; CoreRadius = coreRadius; AngleDeg = angleDeg; Thickness = thickness;
    }

    public double Level { get; }
    public double CoreRadius { get; }
    public double AngleDeg { get; }
    public SurfaceKind Kind => SurfaceKind.Conical;
    public int Index { get; }
    public double Thickness { get; }

    private double Tan => Math.Tan(AngleDeg * Math.PI / 180.0);

    public Vec3 To3D(Vec2 uv)
    {
        double r = uv.Length;
        // Height stays at Level inside the core and drops by rb * tan beyond it. Core 10, angle 45
        // deg and r 15 give Level - 5.
        double rb = Math.Max(0.0, r - CoreRadius);
        return new Vec3(uv.X, uv.Y, Level - rb * Tan);
    }

    public Vec3 NozzleAxis(Vec2 uv)
    {
        double r = uv.Length;
        // The flat core, and the centre where dividing by r would fail, get a vertical nozzle.
        if (r <= CoreRadius || r < 1e-12)
            return Vec3.UnitZ;
        double ang = AngleDeg * Math.PI / 180.0;
        // Tilted by AngleDeg toward the radial direction. The result has unit length since sin^2 +
        // cos^2 = 1.
        return new Vec3(Math.Sin(ang) * uv.X / r, Math.Sin(ang) * uv.Y / r, Math.Cos(ang));
    }

    public double SignedDistance(Vec3 p)
    {
        double r = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        double rb = Math.Max(0.0, r - CoreRadius);
        double e = p.Z + rb * Tan - Level;
        if (r <= CoreRadius) return e;
        // On the slope, the vertical offset times cos(angle) gives the distance normal to the cone
        // surface.
        return e * Math.Cos(AngleDeg * Math.PI / 180.0);
    }

    public string Describe() => $"conical level {Level:F3}, core r {CoreRadius:F1}, {AngleDeg:F0} deg";
}
