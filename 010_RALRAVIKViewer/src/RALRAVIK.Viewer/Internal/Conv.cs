/*
 * Converts between the kinematics types Vec3 and Transform3, SharpDX vectors and colours, and WPF
 * points, vectors, matrices and colours. It also builds two rotations: one about an arbitrary
 * pivot and one that turns +Z onto a given direction. Conversions to SharpDX vectors narrow
 * doubles to float.
 */
using RALRAVIK.Contracts;
using CPoint = System.Windows.Media.Media3D.Point3D;
using CVec = System.Windows.Media.Media3D.Vector3D;
using CMatrix = System.Windows.Media.Media3D.Matrix3D;
using SVec3 = SharpDX.Vector3;
using SColor4 = SharpDX.Color4;

namespace RALRAVIK.Viewer.Internal;

/// <summary>SharpDX / WPF / kinematics type conversions.</summary>
internal static class Conv
{
    public static SVec3 V(Vec3 v) => new((float)v.X, (float)v.Y, (float)v.Z);
    public static Vec3 V(SVec3 v) => new(v.X, v.Y, v.Z);
    public static CPoint P(Vec3 v) => new(v.X, v.Y, v.Z);
    public static Vec3 V(CPoint p) => new(p.X, p.Y, p.Z);
    public static CVec D(Vec3 v) => new(v.X, v.Y, v.Z);

    public static CMatrix ToMatrix3D(Transform3 t)
    {
        var m = t.M;
        // WPF Matrix3D multiplies row vectors and keeps translation in OffsetX/Y/Z, so the array
        // is written transposed: indices 3, 7 and 11 land in the offset row, and index 12 lands in
        // M14.
        return new CMatrix(m[0], m[4], m[8], m[12], m[1], m[5], m[9], m[13],
                           m[2], m[6], m[10], m[14], m[3], m[7], m[11], m[15]);
    }

    /// <summary>
    /// Inverse of ToMatrix3D, using the same index-to-element pairing read the other way.
    /// </summary>
    public static Transform3 ToTransform3(CMatrix w) =>
        new Transform3 { M = { [0] = w.M11, [4] = w.M12, [8] = w.M13, [12] = w.M14,
                               [1] = w.M21, [5] = w.M22, [9] = w.M23, [13] = w.M24,
                               [2] = w.M31, [6] = w.M32, [10] = w.M33, [14] = w.M34,
                               [3] = w.OffsetX, [7] = w.OffsetY, [11] = w.OffsetZ, [15] = w.M44 } };

    public static System.Windows.Media.Media3D.Transform3D ToWpf(Transform3 t) => new System.Windows.Media.Media3D.MatrixTransform3D(ToMatrix3D(t));

    public static SColor4 C4(System.Windows.Media.Color c) => new(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
    /// <summary>
    /// Each channel comes from one byte of rgb, and bits above 24 are masked off; for example,
    /// 0xC3C8CD gives red 0xC3 = 195, and 195/255 ≈ 0.765.
    /// </summary>
    public static SColor4 C4(uint rgb, float a = 1) =>
        new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);
    public static System.Windows.Media.Color Wpf(uint rgb, byte a = 255) =>
        System.Windows.Media.Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    /// <summary>
    /// Channels are clamped to 0–255 before the byte cast, so out-of-range components saturate
    /// instead of wrapping.
    /// </summary>
    public static System.Windows.Media.Color Wpf(SColor4 c) =>
        System.Windows.Media.Color.FromArgb((byte)Math.Clamp(c.Alpha * 255, 0, 255),
            (byte)Math.Clamp(c.Red * 255, 0, 255), (byte)Math.Clamp(c.Green * 255, 0, 255), (byte)Math.Clamp(c.Blue * 255, 0, 255));

    /// <summary>Rotation by deg around axis through origin.</summary>
    public static CMatrix RotationAbout(CVec axis, double deg, CPoint origin)
    {
        var pre = Transform3.Translation(new Vec3(origin.X, origin.Y, origin.Z));
        var rot = Transform3.Rotation(new Vec3(axis.X, axis.Y, axis.Z), deg * Math.PI / 180);
        var post = Transform3.Translation(new Vec3(-origin.X, -origin.Y, -origin.Z));
        // With the rightmost factor applied first, the pivot is moved to zero, rotated, and moved
        // back, so the pivot stays fixed; degrees are converted to radians first.
        return ToMatrix3D(pre * rot * post);
    }

    /// <summary>Rotation taking +Z onto unit vector n (Rodrigues). Plate placement: normal -> plate up.</summary>
    public static Transform3 ZTo(Vec3 n)
    {
        n = n.Normalized();
        var z = Vec3.UnitZ;
        var axis = z.Cross(n);
        var len = axis.Length;
        double dot = z.Dot(n);
        // When n is parallel or antiparallel to +Z, the cross product vanishes and gives no axis:
        // +Z needs no turn, and −Z is reached by half a turn about X.
        if (len < 1e-12)
            return dot > 0 ? Transform3.Identity : Transform3.Rotation(Vec3.UnitX, Math.PI);
        // Atan2(|z×n|, z·n) gives the angle between the two vectors in [0, π] and stays accurate
        // near 0 and π; for example, n = +X gives axis +Y and angle π/2.
        return Transform3.Rotation(axis / len, Math.Atan2(len, dot));
    }
}
