using System.Globalization;
using RALRAVIK.Contracts;

namespace RALRAVIK.Motion;

/// <summary>Forward and inverse kinematics of the tilting head (B tilt, C azimuth) with the allowed pose envelope.</summary>
public sealed class Kinematics : IKinematics
{
    /// <summary>Vertical threshold in radians.</summary>
    private readonly double _eps;

    public MachineModel Machine { get; }
    public double VerticalEpsDeg { get; }

    /// <summary>Head cable loop vs Z carriage: for B below <see cref="CableLoopBMax"/>, X must be at or above <see cref="CableLoopXMin"/>. Defaults are the fitted values; callers may override them from settings.</summary>
    public double CableLoopBMax { get; init; } = -15.0;

    public double CableLoopXMin { get; init; } = -133.0;

    public Kinematics(MachineModel? machine = null, double verticalEpsDeg = 0.05)
    {
        Machine = machine ?? new MachineModel();
        VerticalEpsDeg = verticalEpsDeg;
        _eps = verticalEpsDeg * PyMath.DegToRad;
    }

    /// <summary>Machine axes for tool tip <paramref name="p"/> and tool axis <paramref name="n"/>. C is taken nearest <paramref name="cPrev"/>; when that is more than 90° away, C turns by 180° and B changes sign. A vertical axis keeps C at <paramref name="cPrev"/>.</summary>
    public (double X, double Y, double Z, double B, double C) Inverse(Vec3 p, Vec3 n, double cPrev)
    {
        double nx = n.X, ny = n.Y, nz = n.Z;
        double norm3 = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A zero-length n gives NaN in every output; other lengths are normalised, so only the
        // direction matters.
        nx /= norm3; ny /= norm3; nz /= norm3;

        // B is the angle between the tool axis and +Z, in [0, π]. It only becomes negative through
        // the flip below.
        double b = Math.Atan2(PyMath.Hypot(nx, ny), nz);
        double cRad;
        // Setting b to exactly 0 also keeps the 180° flip below from firing on a vertical axis.
        if (b < _eps) { cRad = cPrev * PyMath.DegToRad; b = 0.0; }  // vertical singularity: hold azimuth
        else cRad = -Math.Atan2(ny, nx);

        double cDeg = cRad * PyMath.RadToDeg;
        // Moves C to the 360° copy nearest cPrev. For example, cPrev 350 and raw C -10 give
        // round(360/360) = 1, so C becomes 350.
        cDeg += 360.0 * Math.Round((cPrev - cDeg) / 360.0, MidpointRounding.ToEven);
        // (B, C) and (-B, C±180°) give the same tool axis, so the flip keeps C within 90° of
        // cPrev. For example, cPrev 0 and raw C 170 become C -10 with B negated.
        if (b != 0 && Math.Abs(cDeg - cPrev) > 90.0) { cDeg += cDeg < cPrev ? 180.0 : -180.0; b = -b; }
        cRad = cDeg * PyMath.DegToRad;

        double c = Math.Cos(cRad), s = Math.Sin(cRad);
        // Rotates the tip by C into the head frame. Forward undoes this by rotating by -C.
        double rx = c * p.X - s * p.Y, ry = s * p.X + c * p.Y;
        var m = Machine;
        double headX = m.CX + rx + m.PivotL * Math.Sin(b);
        double zCar = m.HY - m.CY0 - ry;
        // Compensates the pivot offset as the head tilts. At B 0 the gantry Z equals the tip Z.
        double gantryZ = p.Z + m.PivotL * (Math.Cos(b) - 1.0);
        return (headX, zCar, gantryZ, b * PyMath.RadToDeg, cDeg);
    }

    /// <summary>Tool tip and tool axis for the given machine axes; the inverse of <see cref="Inverse"/>.</summary>
    public (Vec3 P, Vec3 N) Forward(double x, double y, double z, double bDeg, double cDeg)
    {
        double b = bDeg * PyMath.DegToRad, cc = cDeg * PyMath.DegToRad;
        var m = Machine;
        double sb = Math.Sin(b), cbv = Math.Cos(b);
        double rx = x - m.CX - m.PivotL * sb, ry = m.HY - m.CY0 - y, rz = z - m.PivotL * (cbv - 1.0);
        double c2 = Math.Cos(-cc), s2 = Math.Sin(-cc);
        return (new Vec3(c2 * rx - s2 * ry, s2 * rx + c2 * ry, rz), new Vec3(c2 * sb, s2 * sb, cbv));
    }

    /// <summary>Smallest X allowed at tilt b: linear between the points of the machine's calibrated curve, held at its first and last value outside it.</summary>
    public double XMinForB(double b)
    {
        var curve = Machine.XMinByB;
        // The curve needs at least one point, with B ascending. An empty curve throws on curve[0].
        if (b <= curve[0].B) return curve[0].XMin;
        for (int i = 1; i < curve.Count; i++)
        {
            var (b0, x0) = curve[i - 1]; var (b1, x1) = curve[i];
            // For example, points (-30, -100) and (0, -140) with b -15 give -100 + (-40)(0.5) =
            // -120.
            if (b <= b1) return x0 + (x1 - x0) * (b - b0) / (b1 - b0);
        }
        return curve[^1].XMin;
    }

    /// <summary>Whether a pose is allowed: true, else false with the reason. Checks the B range, the X maximum, the B-dependent X minimum (head vs Z carriage) and the head cable loop.</summary>
    public (bool Ok, string? Reason) PoseAllowed(double x, double b)
    {
        var m = Machine;
        // A NaN b fails this negated test and is rejected. Checks run in order, and only the first
        // failing reason is returned.
        if (!(m.B.Min <= b && b <= m.B.Max)) return (false, $"B {PyMath.F1(b)} outside +/-{Lim(m.B.Max)}");
        if (x > m.X.Max) return (false, $"X {PyMath.F1(x)} above +{Lim(m.X.Max)}");
        double xLimit = XMinForB(b);
        if (x < xLimit) return (false, $"X {PyMath.F1(x)} below {PyMath.F1(xLimit)} allowed at B {PyMath.F1(b)} (head vs Z carriage)");
        if (b < CableLoopBMax && x < CableLoopXMin) return (false, $"B {PyMath.F1(b)} with X {PyMath.F1(x)}: head cable loop hits the Z carriage (needs X >= {Lim(CableLoopXMin)})");
        // Success returns an empty string, not null.
        return (true, "");
    }

    private static string Lim(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static PathPoint LerpSpherical(in PathPoint a, in PathPoint b, double t)
    {
        var p = new Vec3(a.P.X + (b.P.X - a.P.X) * t, a.P.Y + (b.P.Y - a.P.Y) * t, a.P.Z + (b.P.Z - a.P.Z) * t);
        double aLen = a.N.Length, bLen = b.N.Length;
        // Clamping keeps rounding just past ±1 from making Acos return NaN.
        double ha = Math.Acos(Math.Clamp(a.N.Z / aLen, -1, 1));
        double hb = Math.Acos(Math.Clamp(b.N.Z / bLen, -1, 1));
        // A vertical end has no azimuth, so the plain linear blend is used.
        if (ha < 1e-9 || hb < 1e-9) return Lerp(in a, in b, t);
        double aa = Math.Atan2(a.N.Y, a.N.X);
        double da = Math.Atan2(b.N.Y, b.N.X) - aa;
        while (da > Math.PI) da -= 2 * Math.PI;       // shortest way around
        while (da <= -Math.PI) da += 2 * Math.PI;
        if (Math.Abs(da) > Math.PI / 2) return Lerp(in a, in b, t);  // azimuths more than 90° apart
        double h2 = ha + (hb - ha) * t, azz = aa + da * t;
        double s = Math.Sin(h2);
        return new PathPoint(p, new Vec3(s * Math.Cos(azz), s * Math.Sin(azz), Math.Cos(h2)));
    }

    private static PathPoint Lerp(in PathPoint a, in PathPoint b, double t)
    {
        var p = new Vec3(a.P.X + (b.P.X - a.P.X) * t, a.P.Y + (b.P.Y - a.P.Y) * t, a.P.Z + (b.P.Z - a.P.Z) * t);
        double nx = a.N.X + (b.N.X - a.N.X) * t, ny = a.N.Y + (b.N.Y - a.N.Y) * t, nz = a.N.Z + (b.N.Z - a.N.Z) * t;
        // Opposite normals at t 0.5 sum to zero. Using ln 1 then returns a zero axis instead of
        // NaN.
        double ln = Math.Sqrt(PyMath.Sum3(nx * nx, ny * ny, nz * nz)); if (ln == 0) ln = 1;
        return new PathPoint(p, new Vec3(nx / ln, ny / ln, nz / ln));
    }

    public double Subdivide(PathPoint a, PathPoint b, double maxMm, double maxDeg, double cPrev, List<PathPoint> output)
        => Split(a, b, maxMm, maxDeg, cPrev, 18, output, false);

    public double Subdivide(PathPoint a, PathPoint b, double maxMm, double maxDeg, double cPrev, List<PathPoint> output, bool spherical)
        => Split(a, b, maxMm, maxDeg, cPrev, 18, output, spherical);

    public List<PathPoint> Subdivide(PathPoint a, PathPoint b, double maxMm = 0.5, double maxDeg = 1.0, double cPrev = 0.0)
    {
        var outp = new List<PathPoint>();
        Subdivide(a, b, maxMm, maxDeg, cPrev, outp);
        return outp;
    }

    private double Split(PathPoint a, PathPoint b, double maxMm, double maxDeg, double c, int depth, List<PathPoint> output, bool sph)
    {
        double dist = PyMath.Dist(a.P.X, a.P.Y, a.P.Z, b.P.X, b.P.Y, b.P.Z);
        // The dot product is a cosine only if both normals are unit length.
        double dot = PyMath.Sum3(a.N.X * b.N.X, a.N.Y * b.N.Y, a.N.Z * b.N.Z);
        double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot))) * PyMath.RadToDeg;
        // Segment count meets both limits. For example, 2 mm at maxMm 0.5 gives 4, and 3° at
        // maxDeg 1 gives 3, so n is 4.
        int n = (int)Math.Max(1.0, Math.Max(Math.Ceiling(dist / maxMm), Math.Ceiling(angle / maxDeg)));
        var pts = new PathPoint[n + 1];
        // pts[0] is a itself and is never added to output. The caller supplies the start point,
        // and b ends up last.
        for (int i = 0; i <= n; i++) pts[i] = sph ? LerpSpherical(in a, in b, (double)i / n) : Lerp(in a, in b, (double)i / n);
        var (_, _, _, bFirst, c1) = Inverse(pts[0].P, pts[0].N, c);
        double bPrev = bFirst; c = c1;
        for (int i = 1; i < pts.Length; i++)
        {
            var (_, _, _, bNext, c2) = Inverse(pts[i].P, pts[i].N, c);
            // B or C steps by more than maxDeg: halve the step and recurse.
            if (depth != 0 && Math.Max(Math.Abs(bNext - bPrev), Math.Abs(c2 - c)) > maxDeg)
            {
                var pm = sph ? LerpSpherical(in pts[i - 1], in pts[i], 0.5) : Lerp(in pts[i - 1], in pts[i], 0.5);
                // C is passed through both halves so each sub-step picks the C branch nearest the
                // previous one.
                c = Split(pts[i - 1], pm, maxMm, maxDeg, c, depth - 1, output, sph);
                c = Split(pm, pts[i], maxMm, maxDeg, c, depth - 1, output, sph);
                // C has moved during the recursion, so B at pts[i] is recomputed against the new
                // C.
                bPrev = Inverse(pts[i].P, pts[i].N, c).B;
                continue;
            }
            output.Add(pts[i]);
            bPrev = bNext; c = c2;
        }
        // Returns the last C so the next segment can continue from it.
        return c;
    }
}
