using RALRAVIK.Contracts;

namespace RALRAVIK.Support;

/// <summary>
/// A synthetic layer surface in the plan: a flat raft layer at height Z with
/// the given thickness.
/// </summary>
public sealed class RaftSurface(int index, double z, double thickness) : ILayerSurface
{
    public SurfaceKind Kind => SurfaceKind.Raft;
    public int Index { get; } = index;
    public double Z { get; } = z;
    public double Thickness { get; } = thickness;
    public Vec3 To3D(Vec2 uv) => new(uv.X, uv.Y, Z);
    public Vec3 NozzleAxis(Vec2 uv) => Vec3.UnitZ;
    /// <summary>
    /// Positive above the raft plane and negative below it; because the layer is flat, the distance
    /// is the plain Z difference.
    /// </summary>
    public double SignedDistance(Vec3 p) => p.Z - Z;
    public string Describe() => $"raft layer {Index} z {Z:0.###}";
}
