/*
 * Holds an affine 3D transform as a row-major 4×4 array whose bottom row stays 0, 0, 0, 1: the
 * constructor sets the identity, and each factory overwrites only entries in the top three rows.
 * Transforms are chained with the * operator, applied to points with Apply or to directions with
 * ApplyVector, and undone with Inverse. Determinant and Mirrors read only the 3×3 linear part.
 */
namespace RALRAVIK.Contracts;

/// <summary>Affine transform stored row-major in a 4×4 array (16 doubles).<br/>
/// Translations, rotations, mirrors (negative-determinant instances) and anisotropic scaling are all affine.</summary>
public sealed class Transform3
{
    /// <summary>
    /// The field is readonly, but its elements are not, so anyone holding a transform can change it
    /// in place; Clone gives an independent copy.
    /// </summary>
    public readonly double[] M = new double[16];
    public Transform3() { M[0] = M[5] = M[10] = M[15] = 1; }
    public static Transform3 Identity => new();

    /// <summary>
    /// The nested initializer writes into the array the constructor already filled, so the identity
    /// diagonal stays; for example, Translation((1,2,3)).Apply((0,0,0)) gives (1,2,3).
    /// </summary>
    public static Transform3 Translation(Vec3 t) => new()
    {
        M =
        {
            [3] = t.X,
            [7] = t.Y,
            [11] = t.Z
        }
    };
    public static Transform3 Scale(Vec3 s) => new()
    {
        M =
        {
            [0] = s.X,
            [5] = s.Y,
            [10] = s.Z
        }
    };
    /// <summary>
    /// Rodrigues' rotation formula with the angle in radians and the right-hand rule; for example,
    /// (1,0,0) rotated by π/2 about Z becomes (0,1,0).
    /// </summary>
    public static Transform3 Rotation(Vec3 axis, double angle)
    {
        Vec3 a = axis.Normalized();
        double c = Math.Cos(angle);
        double s = Math.Sin(angle);
        double t = 1 - c;
        return new()
        {
            M =
            {
                [0] = (t * a.X * a.X) + c,
                [1] = (t * a.X * a.Y) - (s * a.Z),
                [2] = (t * a.X * a.Z) + (s * a.Y),
                [4] = (t * a.X * a.Y) + (s * a.Z),
                [5] = (t * a.Y * a.Y) + c,
                [6] = (t * a.Y * a.Z) - (s * a.X),
                [8] = (t * a.X * a.Z) - (s * a.Y),
                [9] = (t * a.Y * a.Z) + (s * a.X),
                [10] = (t * a.Z * a.Z) + c
            }
        };
    }

    /// <summary>
    /// Row-by-column product, so (a * b).Apply(p) applies b first, then a.
    /// </summary>
    public static Transform3 operator *(Transform3 a, Transform3 b)
    {
        var r = new Transform3();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double acc = 0;
                for (int k = 0; k < 4; k++)
                    acc += a.M[(i * 4) + k] * b.M[(k * 4) + j];
                r.M[(i * 4) + j] = acc;
            }
        return r;
    }

    public Vec3 Apply(Vec3 p) => new(
        (M[0] * p.X) + (M[1] * p.Y) + (M[2] * p.Z) + M[3],
        (M[4] * p.X) + (M[5] * p.Y) + (M[6] * p.Z) + M[7],
        (M[8] * p.X) + (M[9] * p.Y) + (M[10] * p.Z) + M[11]);

    /// <summary>Linear part only (directions, no translation).</summary>
    public Vec3 ApplyVector(Vec3 v) => new(
        (M[0] * v.X) + (M[1] * v.Y) + (M[2] * v.Z),
        (M[4] * v.X) + (M[5] * v.Y) + (M[6] * v.Z),
        (M[8] * v.X) + (M[9] * v.Y) + (M[10] * v.Z));

    public Transform3 Clone() { var t = new Transform3(); Array.Copy(M, t.M, 16); return t; }
    public double Determinant() => (M[0] * ((M[5] * M[10]) - (M[6] * M[9]))) - (M[1] * ((M[4] * M[10]) - (M[6] * M[8]))) + (M[2] * ((M[4] * M[9]) - (M[5] * M[8])));

    /// <summary>
    /// A negative determinant means the transform flips handedness, and mesh code reverses triangle
    /// winding when this is true.
    /// </summary>
    public bool Mirrors => Determinant() < 0;

    /// <summary>Inverse of the affine transform; throws when the linear part<br/>
    /// is singular.</summary>
    public Transform3 Inverse()
    {
        double det = Determinant();
        if (Math.Abs(det) < 1e-15)
            throw new InvalidOperationException("singular transform");
        var r = new Transform3();
        double[] m = M, o = r.M;
        // Each linear entry is the adjugate entry divided by the determinant.
        o[0] = ((m[5] * m[10]) - (m[6] * m[9])) / det;
        o[1] = ((m[2] * m[9]) - (m[1] * m[10])) / det;
        o[2] = ((m[1] * m[6]) - (m[2] * m[5])) / det;
        o[4] = ((m[6] * m[8]) - (m[4] * m[10])) / det;
        o[5] = ((m[0] * m[10]) - (m[2] * m[8])) / det;
        o[6] = ((m[2] * m[4]) - (m[0] * m[6])) / det;
        o[8] = ((m[4] * m[9]) - (m[5] * m[8])) / det;
        o[9] = ((m[1] * m[8]) - (m[0] * m[9])) / det;
        o[10] = ((m[0] * m[5]) - (m[1] * m[4])) / det;
        // The inverse translation is the inverse linear part applied to the negated translation;
        // Translation((1,2,3)) inverts to (-1,-2,-3).
        o[3] = -((o[0] * m[3]) + (o[1] * m[7]) + (o[2] * m[11]));
        o[7] = -((o[4] * m[3]) + (o[5] * m[7]) + (o[6] * m[11]));
        o[11] = -((o[8] * m[3]) + (o[9] * m[7]) + (o[10] * m[11]));
        return r;
    }
}
