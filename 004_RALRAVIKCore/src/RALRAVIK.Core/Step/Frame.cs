using RALRAVIK.Contracts;

namespace RALRAVIK.Core.Step;

/// <summary>Right-handed orthonormal frame: origin O, axes X, Y, Z.</summary>
public readonly record struct Frame(Vec3 O, Vec3 X, Vec3 Y, Vec3 Z)
{
    public static Frame World => new(Vec3.Zero, Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ);

    /// <summary>
    /// Frame at origin with axis z (default +Z) and X the reference direction x (default +X)
    /// made orthogonal to Z; a missing or parallel reference falls back to +X, then +Y.
    /// </summary>
    public static Frame From(Vec3 origin, Vec3? z, Vec3? x)
    {
        var Z = (z ?? Vec3.UnitZ).Normalized();
        if (Z.Length == 0) Z = Vec3.UnitZ;
        Vec3 Perp(Vec3 r) { var n = r.Normalized(); return n - Z * n.Dot(Z); }
        var X = Perp(x ?? Vec3.UnitX);
        if (X.Length < 1e-9) X = Perp(Vec3.UnitX);
        if (X.Length < 1e-9) X = Perp(Vec3.UnitY);
        X = X.Normalized();
        return new(origin, X, Z.Cross(X), Z);
    }

    /// <summary>Coordinates of p along X, Y, Z relative to O.</summary>
    public Vec3 Local(Vec3 p)
    {
        var d = p - O;
        return new(d.Dot(X), d.Dot(Y), d.Dot(Z));
    }

    /// <summary>Maps frame-local coordinates to world coordinates.</summary>
    public Transform3 ToTransform() => new()
    {
        M =
        {
            [0] = X.X, [1] = Y.X, [2] = Z.X, [3] = O.X,
            [4] = X.Y, [5] = Y.Y, [6] = Z.Y, [7] = O.Y,
            [8] = X.Z, [9] = Y.Z, [10] = Z.Z, [11] = O.Z,
        }
    };
}
