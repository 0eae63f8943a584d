/*
 * Provides helpers for the 3D transforms stored in a 16-element `Transform3.M` array. In that
 * array the linear part sits at indices 0–2, 4–6 and 8–10, and the translation at 3, 7 and 11. The
 * determinant drives the mirroring test and the inverse, and the inverse in turn drives normal
 * transformation. The pivot helpers build their matrices as translate, operate, translate-back
 * products.
 */
namespace RALRAVIK.Core;

using RALRAVIK.Contracts;

public static class TransformUtil
{
    public static double Determinant(Transform3 t)
    {
        var m = t.M;
        // Uses cofactor expansion along the first row of the 3x3 linear part only, so translation
        // never affects the sign or the value.
        return m[0] * (m[5] * m[10] - m[6] * m[9])
             - m[1] * (m[4] * m[10] - m[6] * m[8])
             + m[2] * (m[4] * m[9] - m[5] * m[8]);
    }

    /// <summary>Negative determinant = mirror = reverses orientation.</summary>
    public static bool IsMirroring(Transform3 t) => Determinant(t) < 0;

    public static bool IsIdentity(Transform3 t, double eps = 1e-12)
    {
        // Indices with i % 5 == 0 are 0, 5, 10 and 15, the diagonal. All sixteen entries are
        // compared, so the bottom row must also match.
        for (int i = 0; i < 16; i++)
            if (Math.Abs(t.M[i] - (i % 5 == 0 ? 1.0 : 0.0)) > eps) return false;
        return true;
    }

    public static Transform3 Inverse(Transform3 t)
    {
        var m = t.M;
        double det = Determinant(t);
        // This only rejects an exactly or nearly zero determinant. A tiny but representable
        // determinant still produces huge entries.
        if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("transform is singular");
        double id = 1.0 / det;
        // inverse of the linear part via adjugate
        double a00 = (m[5] * m[10] - m[6] * m[9]) * id;
        double a01 = (m[2] * m[9] - m[1] * m[10]) * id;
        double a02 = (m[1] * m[6] - m[2] * m[5]) * id;
        double a10 = (m[6] * m[8] - m[4] * m[10]) * id;
        double a11 = (m[0] * m[10] - m[2] * m[8]) * id;
        double a12 = (m[2] * m[4] - m[0] * m[6]) * id;
        double a20 = (m[4] * m[9] - m[5] * m[8]) * id;
        double a21 = (m[1] * m[8] - m[0] * m[9]) * id;
        double a22 = (m[0] * m[5] - m[1] * m[4]) * id;
        var inv = new Transform3();
        var d = inv.M;
        d[0] = a00;
        d[1] = a01;
        d[2] = a02;
        d[4] = a10;
        d[5] = a11;
        d[6] = a12;
        d[8] = a20;
        d[9] = a21;
        d[10] = a22;
        // The inverse translation is -A⁻¹·t. For a pure translation by (2,0,0), A⁻¹ is the
        // identity, so d[3] becomes -2.
        d[3] = -(a00 * m[3] + a01 * m[7] + a02 * m[11]);
        d[7] = -(a10 * m[3] + a11 * m[7] + a12 * m[11]);
        d[11] = -(a20 * m[3] + a21 * m[7] + a22 * m[11]);
        return inv;
    }

    /// <summary>Normals transform by the inverse transpose of the linear part.</summary>
    public static Vec3 ApplyNormal(Transform3 t, Vec3 n)
    {
        // Builds a full inverse on every call, so a singular transform throws here too.
        var inv = Inverse(t).M;
        // transpose of the inverse's linear part applied to n
        double x = inv[0] * n.X + inv[4] * n.Y + inv[8] * n.Z;
        double y = inv[1] * n.X + inv[5] * n.Y + inv[9] * n.Z;
        double z = inv[2] * n.X + inv[6] * n.Y + inv[10] * n.Z;
        return new Vec3(x, y, z).Normalized();
    }

    public static Transform3 RotationBetween(Vec3 from, Vec3 to)
    {
        var a = from.Normalized();
        var b = to.Normalized();
        double d = Math.Clamp(a.Dot(b), -1.0, 1.0);
        if (d > 1.0 - 1e-15) return Transform3.Identity;
        if (d < -1.0 + 1e-15)
        {
            // 180 degrees: any axis perpendicular to a
            var axis = (Math.Abs(a.X) < 0.9 ? a.Cross(Vec3.UnitX) : a.Cross(Vec3.UnitY)).Normalized();
            return Transform3.Rotation(axis, Math.PI);
        }
        var c = a.Cross(b);
        // Atan2 of |a×b| and a·b keeps the angle accurate near 0 and π. From X to Y, c is Z and d
        // is 0, which gives π/2.
        return Transform3.Rotation(c.Normalized(), Math.Atan2(c.Length, d));
    }

    public static Transform3 RotationAbout(Vec3 pivot, Vec3 axis, double angle) =>
        Transform3.Translation(pivot) * Transform3.Rotation(axis, angle) * Transform3.Translation(-pivot);

    public static Transform3 ScaleAbout(Vec3 pivot, Vec3 scale) =>
        Transform3.Translation(pivot) * Transform3.Scale(scale) * Transform3.Translation(-pivot);

    public static Transform3 MirrorAbout(Vec3 pivot, int axis)
    {
        // An axis outside 0–2 negates no component, which leaves a unit scale.
        var s = new Vec3(axis == 0 ? -1 : 1, axis == 1 ? -1 : 1, axis == 2 ? -1 : 1);
        return ScaleAbout(pivot, s);
    }

    /// <summary>
    /// X is applied first, then Y, then Z, after converting degrees to radians.
    /// </summary>
    public static Transform3 RotationXYZDeg(double rx, double ry, double rz) =>
        Transform3.Rotation(Vec3.UnitZ, rz * Math.PI / 180.0)
        * Transform3.Rotation(Vec3.UnitY, ry * Math.PI / 180.0)
        * Transform3.Rotation(Vec3.UnitX, rx * Math.PI / 180.0);

    public static bool ApproxEquals(Transform3 a, Transform3 b, double eps = 1e-9)
    {
        for (int i = 0; i < 16; i++)
            if (Math.Abs(a.M[i] - b.M[i]) > eps) return false;
        return true;
    }
}
