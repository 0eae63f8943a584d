using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>
/// Conical layer surface z = c − max(0, r − r₀)·tanα, r = |p.xy − C|: flat
/// inside the core radius r₀, a cone outside it. Local layer height is
/// d_c·cos α on the cone and d_c on the flat core; the nozzle axis tilts
/// radially by α on the cone.
/// </summary>
public sealed class ConicalSurface(int index, double level, double dc, double angleDeg, double coreRadius, Vec2 center) : ILayerSurface, ISurfaceExtras
{
    private readonly double _tan = Math.Tan(angleDeg * Math.PI / 180), _sin = Math.Sin(angleDeg * Math.PI / 180), _cos = Math.Cos(angleDeg * Math.PI / 180);
    public int Index { get; } = index;
    public double Level { get; } = level;
    public double Dc { get; } = dc;
    public double AngleDeg { get; } = angleDeg;
    public double R0 { get; } = coreRadius;
    public Vec2 Center { get; } = center;
    public SurfaceKind Kind => SurfaceKind.Conical;
    public double Thickness => Dc;

    private double Rad(Vec2 uv) => (uv - Center).Length;

    public Vec3 To3D(Vec2 uv) => new(uv.X, uv.Y, Level - Math.Max(0, Rad(uv) - R0) * _tan);

    public Vec3 NozzleAxis(Vec2 uv)
    {
        var d = uv - Center;
        double r = d.Length;
        // On the flat core, and at the exact centre where the radial direction is undefined, the
        // axis stays vertical.
        if (r <= R0 || r < 1e-9) return Vec3.UnitZ;
        var dir = d / r;
        return new Vec3(_sin * dir.X, _sin * dir.Y, _cos);
    }

    public double Field(Vec3 p) => FieldOf(p, R0, _tan, Center);
    public static double FieldOf(Vec3 p, double r0, double tan, Vec2 center) => p.Z + Math.Max(0, (p.XY - center).Length - r0) * tan;

    public double SignedDistance(Vec3 p)
    {
        double r = Rad(p.XY);
        // Multiplying by cos α turns the vertical field gap into a distance normal to the cone; on
        // the core the field is plain z.
        return (Field(p) - Level) * (r > R0 ? _cos : 1.0);
    }

    public string Describe() => $"conical c={Level:0.###} a={AngleDeg:0.#}deg core r={R0:0.##}";
    public Vec2 ToUV(Vec3 p) => p.XY;
    public double ThicknessAt(Vec2 uv) => Rad(uv) > R0 ? Dc * _cos : Dc;
}
