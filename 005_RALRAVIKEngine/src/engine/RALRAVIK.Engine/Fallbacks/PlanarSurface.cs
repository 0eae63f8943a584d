#pragma warning disable CA1822
using RALRAVIK.Contracts;

namespace RALRAVIK.Engine.Fallbacks;

/// <summary>
/// Flat layer surface at z = Z: uv == xy, nozzle axis +Z, field F = z.
/// </summary>
public sealed class PlanarSurface(int index, double z, double thickness) : ILayerSurface, ISurfaceExtras
{
    public int Index { get; } = index;
    public double Z { get; } = z;
    public double Thickness { get; } = thickness;
    public SurfaceKind Kind => SurfaceKind.Planar;
    public double Level => Z;
    public Vec3 To3D(Vec2 uv) => new(uv.X, uv.Y, Z);
    public Vec3 NozzleAxis(Vec2 uv) => Vec3.UnitZ;
    /// <summary>
    /// This is positive above the plane, which the surface search in BuildDirection depends on.
    /// </summary>
    public double SignedDistance(Vec3 p) => p.Z - Z;
    public string Describe() => $"planar z={Z:0.###} h={Thickness:0.###}";
    public Vec2 ToUV(Vec3 p) => p.XY;
    public double ThicknessAt(Vec2 uv) => Thickness;
    public double Field(Vec3 p) => p.Z;
}
