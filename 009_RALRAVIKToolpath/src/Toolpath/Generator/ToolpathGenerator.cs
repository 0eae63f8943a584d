using RALRAVIK.Contracts;
using RALRAVIK.Core.Polygons;
using RALRAVIK.Toolpath.Geometry;

namespace RALRAVIK.Toolpath;

internal enum SeamMode { Aligned, Nearest, Rear, Back, Random, SharpestCorner, User }
/// <summary>
/// Off and No are aliases, so they compare equal to Disabled and None when parsed or switched on.
/// </summary>
internal enum InternalBridgeMode { Disabled, Limited, NoFilter, Off = Disabled }
internal enum WallOrder { InnerOuter, OuterInner, InnerOuterInner }
internal enum IroningType { None, Top, Topmost, Solid, No = None }
internal enum CornerPref { None, Hide, Expose, HideOrExpose, Smart }
internal enum CombMode { Off, All, NotInSkin, InfillOnly }
internal enum FuzzyMode { None, External, All, AllWalls }
internal enum FuzzyNoise { Classic, Perlin, Billow, RidgedMulti, Voronoi }
internal enum FillKind { Sparse, Solid, Top, Bottom, Bridge, InternalBridge }

/// <summary>On-slice / placeholder surface when no <see cref="ILayerSurface"/> is supplied.</summary>
internal sealed class NullSurface : ILayerSurface
{
    /// <summary>
    /// One shared instance, since the surface has no state.
    /// </summary>
    public static readonly NullSurface Instance = new();
    public SurfaceKind Kind => SurfaceKind.None;
    public int Index => 0;
    public double Thickness => 0.2;
    public Vec3 To3D(Vec2 uv) => new(uv.X, uv.Y, 0);
    public Vec3 NozzleAxis(Vec2 uv) => Vec3.UnitZ;
    public double SignedDistance(Vec3 p) => p.Z;
    public string Describe() => "null";
}
